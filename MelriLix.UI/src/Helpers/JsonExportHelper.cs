/*
 * Lets the user pick a .json file in a save dialog and writes the data there as indented Json.NET
 * output, returning the chosen path, or null when data is null, the dialog is cancelled or writing
 * fails.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using MelriLix.Core.Abstractions;

namespace MelriLix.UI.Helpers;

internal static class JsonExportHelper
{
    public static string ExportToJson(object data, string defaultFileName, ILogger logger, string logLabel)
    {
        if (data == null)
            return null;

        try
        {
            var dialog = new SaveFileDialog
            {
                Filter = "JSON|*.json",
                FileName = defaultFileName + ".json"
            };

            if (dialog.ShowDialog() == true)
            {
                var json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(dialog.FileName, json);

                logger.Info(logLabel + " exporté : " + dialog.FileName);
                return dialog.FileName;
            }
        }
        catch (Exception ex)
        {
            // Failures are logged rather than rethrown, so callers only ever see a null result.
            logger.Error("Erreur export " + logLabel + " : " + ex.Message, ex);
        }

        return null;
    }
}
