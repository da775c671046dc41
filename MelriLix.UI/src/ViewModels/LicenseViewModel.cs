/*
 * Presents the current license from a license manager to a WPF view as bindable text, colors,
 * percentages and flags. It also runs the user actions: activating a key, falling back to a trial,
 * refreshing, checking for updates and sending a contact form. Each action sets IsBusy and a
 * status message with its color, calls the license manager, and where the license may have changed
 * calls RefreshLicense, which reloads CurrentLicense and re-announces the derived properties.
 * Almost every display property is computed on read from _currentLicense, so it stays current only
 * because the setters raise change notifications for it. The plan list is fixed text, while the
 * feature list is checked against the manager at construction and on each refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelriLix.Core.Licensing;

namespace MelriLix.UI.ViewModels
{
    /// <summary>
    /// ViewModel pour la gestion de la licence
    /// </summary>
    public class LicenseViewModel : ObservableObject
    {
        /// <summary>
        /// Injected manager and the only source of license data; CanResetToTrial, IsReady and
        /// RefreshFeatureAccess query it directly on each read.
        /// </summary>
        private readonly ILicenseManager _licenseManager;
        /// <summary>
        /// Backing field read by all derived display properties; assigned directly in the
        /// constructor and through CurrentLicense afterwards.
        /// </summary>
        private LicenseInfo _currentLicense;
        private string _licenseKey;
        private string _email;
        private string _name;
        private bool _isBusy;
        private string _statusMessage;
        /// <summary>
        /// Backing field of MessageColor, a hex color string for the status message, separate from
        /// the computed StatusColor property that follows the license status.
        /// </summary>
        private string _statusColor;
        
        // Propriétés pour le formulaire de contact
        private string _contactEmail;
        private string _contactName;
        private string _contactCompany;
        private string _contactMessage;
        private string _contactPhone;

        #region Propriétés

        /// <summary>
        /// None of the computed properties raise notifications on their own, so each one that reads
        /// _currentLicense is re-announced here; a new derived property without a matching
        /// OnPropertyChanged would not refresh in the view. Nothing is raised when SetProperty
        /// reports no change.
        /// </summary>
        public LicenseInfo CurrentLicense
        {
            get => _currentLicense;
            set
            {
                if (SetProperty(ref _currentLicense, value))
                {
                    OnPropertyChanged(nameof(LicenseTypeDisplay));
                    OnPropertyChanged(nameof(StatusDisplay));
                    OnPropertyChanged(nameof(StatusColor));
                    OnPropertyChanged(nameof(ExpirationDisplay));
                    OnPropertyChanged(nameof(FeaturesDisplay));
                    OnPropertyChanged(nameof(LimitsDisplay));
                    OnPropertyChanged(nameof(SeatsDisplay));
                    OnPropertyChanged(nameof(IsNetworkLicense));
                    OnPropertyChanged(nameof(ShowGraceWarning));
                    OnPropertyChanged(nameof(GraceWarningText));
                    OnPropertyChanged(nameof(IsLicenseValid));
                    OnPropertyChanged(nameof(CanActivate));
                    OnPropertyChanged(nameof(DaysRemainingDisplay));
                    OnPropertyChanged(nameof(ProgressPercent));
                    OnPropertyChanged(nameof(ElementsUsedDisplay));
                    OnPropertyChanged(nameof(ElementsRemainingDisplay));
                    OnPropertyChanged(nameof(ElementsUsagePercent));
                    OnPropertyChanged(nameof(IsQuotaExceeded));
                    OnPropertyChanged(nameof(IsQuotaWarning));
                }
            }
        }

        /// <summary>
        /// CanActivate depends on the key, so it is re-announced whenever the key changes.
        /// </summary>
        public string LicenseKey
        {
            get => _licenseKey;
            set
            {
                if (SetProperty(ref _licenseKey, value))
                {
                    OnPropertyChanged(nameof(CanActivate));
                }
            }
        }

        public string Email
        {
            get => _email;
            set => SetProperty(ref _email, value);
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        /// <summary>
        /// Both command guards read IsBusy, so they are re-announced to disable and re-enable their
        /// buttons while an operation runs.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(CanActivate));
                    OnPropertyChanged(nameof(CanSubmitContact));
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Couleur de texte pour StatusMessage (pour XAML Foreground binding)
        /// </summary>
        public string MessageColor
        {
            get => _statusColor;
            set => SetProperty(ref _statusColor, value);
        }

        /// <summary>
        /// A null license makes the switch input null, which falls to the default arm and yields
        /// the dash; an enum value without a French label shows its enum name.
        /// </summary>
        public string LicenseTypeDisplay => _currentLicense?.Type switch
        {
            LicenseType.Trial => "Essai",
            LicenseType.Personal => "Personnel",
            LicenseType.Professional => "Professionnel",
            LicenseType.Enterprise => "Entreprise",
            LicenseType.Network => "Réseau",
            _ => _currentLicense?.Type.ToString() ?? "—"
        };

        /// <summary>
        /// Same null handling as LicenseTypeDisplay: no license gives the dash, an unlisted status
        /// its enum name.
        /// </summary>
        public string StatusDisplay => _currentLicense?.Status switch
        {
            LicenseStatus.Valid => "✓ Valide",
            LicenseStatus.Expired => "✗ Expirée",
            LicenseStatus.Invalid => "✗ Invalide",
            LicenseStatus.Suspended => "⚠ Suspendue",
            LicenseStatus.GracePeriod => "⚠ Période de grâce",
            _ => _currentLicense?.Status.ToString() ?? "—"
        };

        /// <summary>
        /// Hex color strings for binding; a null license or an unlisted status gets the default
        /// grey.
        /// </summary>
        public string StatusColor => _currentLicense?.Status switch
        {
            LicenseStatus.Valid => "#2E7D32",
            LicenseStatus.GracePeriod => "#F57F17",
            LicenseStatus.Expired => "#C62828",
            LicenseStatus.Invalid => "#C62828",
            LicenseStatus.Suspended => "#E65100",
            _ => "#888888"
        };

        public string ExpirationDisplay
        {
            get
            {
                if (_currentLicense == null) return "—";
                // Formatted as two-digit day and month with a four-digit year, taken from
                // ExpirationDate without time zone conversion.
                return _currentLicense.ExpirationDate.ToString("dd/MM/yyyy");
            }
        }
        
        public string DaysRemainingDisplay
        {
            get
            {
                if (_currentLicense == null) return "";
                var days = _currentLicense.DaysRemaining;
                // Zero and negative counts both read as expired, and exactly one day uses the
                // singular wording.
                if (days <= 0) return "Expirée";
                if (days == 1) return "1 jour restant";
                return $"{days} jours restants";
            }
        }
        
        /// <summary>
        /// Share of the license period still left, from 0 to 100, measured from ActivationDate to
        /// ExpirationDate against UtcNow. Example: a 100-day license activated 25 days ago gives (1
        /// - 25/100) * 100 = 75.
        /// </summary>
        public double ProgressPercent
        {
            get
            {
                if (_currentLicense == null) return 0;
                
                // Calculate based on license period
                var totalDays = (_currentLicense.ExpirationDate - _currentLicense.ActivationDate).TotalDays;
                // A period of zero or negative length returns 0 before it could be used as a
                // divisor.
                if (totalDays <= 0) return 0;
                
                var usedDays = (DateTime.UtcNow - _currentLicense.ActivationDate).TotalDays;
                var percent = (1 - (usedDays / totalDays)) * 100;
                // Clamps so that a current time before activation or after expiration still stays
                // within 0 to 100.
                return Math.Max(0, Math.Min(100, percent));
            }
        }

        public string LimitsDisplay
        {
            get
            {
                if (_currentLicense == null) return "—";
                // Maximums of 1073741823 or more read as unlimited; smaller ones are formatted
                // with group separators, for example 200000 as 200,000 in an English culture.
                var elements = _currentLicense.MaxElements >= int.MaxValue - 1 || _currentLicense.MaxElements >= 1073741823
                    ? "illimités" 
                    : $"{_currentLicense.MaxElements:N0}";
                var used = _currentLicense.ElementsProcessed;
                return $"{elements} éléments max ({used:N0} utilisés)";
            }
        }

        public string SeatsDisplay
        {
            get
            {
                if (_currentLicense == null) return "—";
                return _currentLicense.MaxConcurrentSeats.ToString();
            }
        }

        public bool IsNetworkLicense => _currentLicense?.Type == LicenseType.Network;

        public string FeaturesDisplay
        {
            get
            {
                // Also covers a null license, since the null-conditional makes the whole
                // expression null.
                if (_currentLicense?.AllowedFeatures == null) return "—";
                return string.Join(", ", _currentLicense.AllowedFeatures);
            }
        }

        // Propriété pour afficher l'avertissement de période de grâce
        public bool ShowGraceWarning => _currentLicense?.Status == LicenseStatus.GracePeriod;
        
        // Message pour la période de grâce
        public string GraceWarningText => _currentLicense?.ValidationMessage ?? "";

        // Propriété pour savoir si la licence est valide
        public bool IsLicenseValid => _currentLicense?.IsValid ?? false;

        /// <summary>
        /// Read by the activation button; ActivateAsync repeats only the key part of this check.
        /// </summary>
        public bool CanActivate => !IsBusy && !string.IsNullOrWhiteSpace(_licenseKey);
        
        /// <summary>
        /// Asks the manager on every read, so the view only sees a new value when ResetToTrial or
        /// RefreshLicense re-announce it.
        /// </summary>
        public bool CanResetToTrial => !_licenseManager.HasTrialBeenUsed();
        
        #region Quota éléments

        /// <summary>
        /// Unlike LimitsDisplay, shows the raw maximum even when it is very large.
        /// </summary>
        public string ElementsUsedDisplay
        {
            get
            {
                if (_currentLicense == null) return "—";
                var used = _currentLicense.ElementsProcessed;
                var max = _currentLicense.MaxElements;
                return $"{used:N0} / {max:N0}";
            }
        }

        public string ElementsRemainingDisplay
        {
            get
            {
                if (_currentLicense == null) return "";
                var remaining = _currentLicense.ElementsRemaining;
                // Zero and negative remaining counts both read as the quota being reached.
                if (remaining <= 0) return "Quota atteint";
                return $"{remaining:N0} restant(s)";
            }
        }

        public double ElementsUsagePercent
        {
            get
            {
                // A maximum of zero or less returns 0 before the division. Example: 1500 used of
                // 2000 gives 75; usage beyond the maximum is capped at 100.
                if (_currentLicense == null || _currentLicense.MaxElements <= 0) return 0;
                var used = _currentLicense.ElementsProcessed;
                var max = _currentLicense.MaxElements;
                return Math.Min(100, (double)used / max * 100);
            }
        }

        public bool IsQuotaExceeded => _currentLicense?.IsElementQuotaExceeded ?? false;

        /// <summary>
        /// True when fewer than 20 percent of the quota remain but it is not yet exceeded. Example:
        /// with a maximum of 2000, 399 remaining warns because 399 &lt; 400, while 400 remaining
        /// does not.
        /// </summary>
        public bool IsQuotaWarning => _currentLicense != null && !_currentLicense.IsElementQuotaExceeded && _currentLicense.MaxElements > 0 && _currentLicense.ElementsRemaining < _currentLicense.MaxElements * 0.2;
        
        /// <summary>
        /// Read from the manager on each access and re-announced only by RefreshLicense.
        /// </summary>
        public bool IsReady => _licenseManager.IsLicenseReady;

        #endregion
        
        // Propriétés du formulaire de contact
        public string ContactEmail
        {
            get => _contactEmail;
            set
            {
                if (SetProperty(ref _contactEmail, value))
                {
                    OnPropertyChanged(nameof(CanSubmitContact));
                }
            }
        }

        public string ContactName
        {
            get => _contactName;
            set => SetProperty(ref _contactName, value);
        }

        public string ContactCompany
        {
            get => _contactCompany;
            set => SetProperty(ref _contactCompany, value);
        }

        /// <summary>
        /// Starts at the first entry of RequestTypes and is set back to it after a successful
        /// submission.
        /// </summary>
        private string _contactRequestType = "Renseignement";
        public ObservableCollection<string> RequestTypes { get; } = new ObservableCollection<string>
        {
            "Renseignement",
            "Demande de licence",
            "Demande de devis",
            "Support technique"
        };

        public string ContactMessage
        {
            get => _contactMessage;
            set
            {
                if (SetProperty(ref _contactMessage, value))
                {
                    OnPropertyChanged(nameof(CanSubmitContact));
                }
            }
        }

        public string ContactRequestType
        {
            get => _contactRequestType;
            set => SetProperty(ref _contactRequestType, value);
        }

        public string ContactPhone
        {
            get => _contactPhone;
            set => SetProperty(ref _contactPhone, value);
        }

        /// <summary>
        /// Only email and message are required; name, company and phone may be empty. Re-announced
        /// by the ContactEmail, ContactMessage and IsBusy setters.
        /// </summary>
        public bool CanSubmitContact => !IsBusy && !string.IsNullOrWhiteSpace(_contactEmail) && !string.IsNullOrWhiteSpace(_contactMessage);

        /// <summary>
        /// Both collections are filled once in the constructor; only the IsEnabled flag of each
        /// feature changes later, through RefreshFeatureAccess.
        /// </summary>
        public ObservableCollection<LicensePlanInfo> Plans { get; }
        public ObservableCollection<FeatureItem> Features { get; }

        #endregion

        #region Constructeur

        /// <summary>
        /// Assigns the field rather than CurrentLicense, so no change notifications are raised
        /// during construction.
        /// </summary>
        public LicenseViewModel(ILicenseManager licenseManager)
        {
            _licenseManager = licenseManager;
            _currentLicense = _licenseManager.CurrentLicense;

            // Initialiser les plans
            Plans = new ObservableCollection<LicensePlanInfo>
            {
                new LicensePlanInfo
                {
                    // Fixed display text for the plan comparison; none of these values are read
                    // from the license manager.
                    Name = "Essai",
                    Price = "Gratuit",
                    Duration = "5 jours",
                    Elements = "2 000",
                    Seats = "1",
                    Highlight = false
                },
                new LicensePlanInfo
                {
                    Name = "Personnel",
                    Price = "49 €/mois",
                    Duration = "1 an",
                    Elements = "200 000",
                    Seats = "1",
                    Highlight = false
                },
                new LicensePlanInfo
                {
                    Name = "Professionnel",
                    Price = "109 €/mois",
                    Duration = "1 an",
                    Elements = "1 000 000",
                    Seats = "1",
                    Highlight = true
                },
                new LicensePlanInfo
                {
                    Name = "Entreprise",
                    Price = "Sur devis",
                    Duration = "1 an",
                    Elements = "Illimité",
                    Seats = "1",
                    Highlight = false
                },
                new LicensePlanInfo
                {
                    Name = "Réseau",
                    Price = "Sur devis",
                    Duration = "1 an",
                    Elements = "Illimité",
                    Seats = "10+",
                    Highlight = false
                }
            };

            // Initialiser les fonctionnalités
            Features = new ObservableCollection<FeatureItem>
            {
                new FeatureItem("BasicQC", "Contrôle qualité de base"),
                new FeatureItem("Quantities", "Calcul de quantités"),
                new FeatureItem("ExcelExport", "Export Excel"),
                new FeatureItem("PdfExport", "Export PDF"),
                new FeatureItem("Dashboard", "Dashboard"),
                new FeatureItem("IFCImport", "Import IFC"),
                new FeatureItem("RevitPlugin", "Plugin Revit"),
                new FeatureItem("AdvancedAnalytics", "Analyses avancées"),
                new FeatureItem("BatchProcessing", "Traitement par lots"),
                new FeatureItem("API", "Accès API"),
                new FeatureItem("CustomRules", "Règles personnalisées")
            };

            // Sets each feature's IsEnabled from the manager so the list is correct before any
            // refresh; the ids checked are the first arguments of the FeatureItem entries above.
            RefreshFeatureAccess();
        }

        #endregion

        #region Méthodes

        /// <summary>
        /// Active une licence
        /// </summary>
        public async Task ActivateAsync()
        {
            // Returns without changing the status when the key is empty or whitespace; unlike
            // CanActivate, it does not check IsBusy.
            if (string.IsNullOrWhiteSpace(_licenseKey))
                return;

            IsBusy = true;
            StatusMessage = "Activation en cours...";
            MessageColor = "#555555";

            try
            {
                // Surrounding whitespace is trimmed from all three values, and a null email or
                // name is sent as an empty string.
                var result = await _licenseManager.ActivateLicenseAsync(
                    _licenseKey.Trim(),
                    _email?.Trim() ?? "",
                    _name?.Trim() ?? "");

                // A false result leaves CurrentLicense untouched; only a successful activation
                // reloads it.
                if (result)
                {
                    StatusMessage = "Licence activée avec succès !";
                    MessageColor = "#2E7D32";
                    RefreshLicense();
                }
                else
                {
                    StatusMessage = "Échec de l'activation. Vérifiez votre clé.";
                    MessageColor = "#C62828";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the manager is shown by its message instead of reaching the
                // caller.
                StatusMessage = $"Erreur : {ex.Message}";
                MessageColor = "#C62828";
            }
            finally
            {
                // Runs on every path, so the buttons are re-enabled after success, failure or an
                // exception.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Réinitialise à la licence d'essai gratuite (seulement si l'essai n'a jamais été utilisé)
        /// </summary>
        public void ResetToTrial()
        {
            // An already-used trial is reported by the manager as a LicenseException; other
            // exception types are not caught here and reach the caller.
            try
            {
                _licenseManager.ResetToTrial();
                // Reloads the license before announcing success, so the displayed type and dates
                // match the new trial.
                RefreshLicense();
                StatusMessage = "Version d'essai activée — 5 jours";
                MessageColor = "#1565C0";
            }
            catch (LicenseException)
            {
                StatusMessage = "La version d'essai a déjà été utilisée sur ce poste. Veuillez activer une licence ou nous contacter.";
                MessageColor = "#C62828";
            }
            // Raised on both outcomes, so the reset button reflects the manager's current answer.
            OnPropertyChanged(nameof(CanResetToTrial));
        }

        /// <summary>
        /// Envoie le formulaire de contact
        /// </summary>
        public async Task SubmitContactFormAsync()
        {
            // Checks IsBusy and the required fields, which also ensures _contactEmail and
            // _contactMessage are not null when escaped below.
            if (!CanSubmitContact)
                return;

            IsBusy = true;
            StatusMessage = "Envoi du message...";
            MessageColor = "#555555";

            try
            {
                // A new client for each submission, disposed when the try block ends; a request
                // taking longer than 15 seconds throws, and the catch below turns that into an
                // error message.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);

                // Each value is escaped before being placed inside a JSON string literal; optional
                // fields default to an empty string.
                var escapedMessage = EscapeJson(_contactMessage);
                var escapedName = EscapeJson(_contactName ?? "");
                var escapedPhone = EscapeJson(_contactPhone ?? "");
                var escapedCompany = EscapeJson(_contactCompany ?? "");
                var escapedRequestType = EscapeJson(_contactRequestType ?? "Renseignement");
                // Same source value as request_type but with a different fallback, used in the
                // subject after the bracketed prefix.
                var escapedSubject = EscapeJson(_contactRequestType ?? "Demande");

                // The JSON is built by concatenation; doubled braces in the interpolated strings
                // produce the literal braces of the object.
                var content = new StringContent(
                    $"{{" +
                    $"\"name\":\"{escapedName}\"," +
                    $"\"email\":\"{EscapeJson(_contactEmail)}\"," +
                    $"\"phone\":\"{escapedPhone}\"," +
                    $"\"company\":\"{escapedCompany}\"," +
                    $"\"request_type\":\"{escapedRequestType}\"," +
                    $"\"message\":\"{escapedMessage}\"," +
                    $"\"_subject\":\"[MelriLix] {escapedSubject}\"" +
                    $"}}", Encoding.UTF8, "application/json");

                var response = await client.PostAsync("https://formspree.io/f/YOUR_FORM_ID", content);

                // Any non-success status code counts as a failure; the response body is not read.
                if (response.IsSuccessStatusCode)
                {
                    StatusMessage = "Message envoyé avec succès ! Nous vous répondrons rapidement.";
                    MessageColor = "#2E7D32";
                    // Clearing email and message also disables submission through CanSubmitContact
                    // until new text is entered.
                    ContactEmail = "";
                    ContactName = "";
                    ContactCompany = "";
                    ContactPhone = "";
                    ContactMessage = "";
                    ContactRequestType = "Renseignement";
                }
                else
                {
                    StatusMessage = "Échec de l'envoi. Veuillez réessayer ou nous contacter directement.";
                    MessageColor = "#C62828";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erreur : {ex.Message}";
                MessageColor = "#C62828";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Backslashes are escaped first, so those added for quotes and control characters are not
        /// doubled again. Example: a"b becomes a\"b. Only these five characters are changed.
        /// </summary>
        private static string EscapeJson(string value)
        {
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t");
        }

        /// <summary>
        /// Rafraîchit la licence depuis le serveur
        /// </summary>
        public async Task RefreshAsync()
        {
            IsBusy = true;
            StatusMessage = "Actualisation...";
            MessageColor = "#555555";

            try
            {
                var result = await _licenseManager.RefreshLicenseAsync();
                // Reloads the license on both outcomes, so a failed refresh still shows whatever
                // state the manager now holds.
                RefreshLicense();

                if (result)
                {
                    StatusMessage = "Licence actualisée";
                    MessageColor = "#2E7D32";
                }
                else
                {
                    // Check if it's because trial expired
                    if (_licenseManager.CurrentLicense?.Type == LicenseType.Trial)
                    {
                        // A trial license with a validation message shows that message; otherwise
                        // a generic end-of-trial text is used.
                        StatusMessage = !string.IsNullOrEmpty(_licenseManager.CurrentLicense.ValidationMessage) 
                            ? _licenseManager.CurrentLicense.ValidationMessage 
                            : "Votre période d'essai est terminée.";
                        MessageColor = "#E65100";
                    }
                    else
                    {
                        // Any other failed refresh, including one with no license at all, is
                        // reported as the server being unreachable.
                        StatusMessage = "Impossible de contacter le serveur";
                        MessageColor = "#E65100";
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erreur : {ex.Message}";
                MessageColor = "#C62828";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Vérifie les mises à jour
        /// </summary>
        public async Task CheckUpdatesAsync()
        {
            IsBusy = true;
            StatusMessage = "Vérification des mises à jour...";
            MessageColor = "#555555";

            try
            {
                var hasUpdate = await _licenseManager.CheckForUpdatesAsync();
                StatusMessage = hasUpdate
                    ? "Une mise à jour est disponible !"
                    : "Vous êtes à jour.";
                MessageColor = hasUpdate ? "#1565C0" : "#2E7D32";
            }
            catch
            {
                // Catches every exception type and does not show its details.
                StatusMessage = "Impossible de vérifier les mises à jour.";
                MessageColor = "#E65100";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Called after a successful activation, a trial reset and a refresh. If the setter sees no
        /// change it raises nothing, so the readiness, trial, contact and quota properties are
        /// re-announced here anyway and feature access is queried again.
        /// </summary>
        public void RefreshLicense()
        {
            CurrentLicense = _licenseManager.CurrentLicense;
            OnPropertyChanged(nameof(IsReady));
            OnPropertyChanged(nameof(CanResetToTrial));
            OnPropertyChanged(nameof(CanSubmitContact));
            OnPropertyChanged(nameof(ElementsUsedDisplay));
            OnPropertyChanged(nameof(ElementsRemainingDisplay));
            OnPropertyChanged(nameof(ElementsUsagePercent));
            OnPropertyChanged(nameof(IsQuotaExceeded));
            OnPropertyChanged(nameof(IsQuotaWarning));
            RefreshFeatureAccess();
        }

        /// <summary>
        /// One manager call per feature; each assignment notifies the view only when the flag
        /// actually changes.
        /// </summary>
        private void RefreshFeatureAccess()
        {
            foreach (var feature in Features)
            {
                feature.IsEnabled = _licenseManager.CheckFeatureAccess(feature.Id);
            }
        }

        #endregion
    }

    /// <summary>
    /// Information sur un plan de licence
    /// </summary>
    public class LicensePlanInfo
    {
        /// <summary>
        /// Plain display record without change notification; values are set once in the
        /// constructor's object initializers.
        /// </summary>
        public string Name { get; set; }
        public string Price { get; set; }
        public string Duration { get; set; }
        public string Elements { get; set; }
        public string Seats { get; set; }
        public bool Highlight { get; set; }
    }

    /// <summary>
    /// Élément de fonctionnalité
    /// </summary>
    public class FeatureItem : ObservableObject
    {
        private bool _isEnabled;

        /// <summary>
        /// Id is the key passed to the manager's feature check and DisplayName the label shown;
        /// both are fixed at construction, and only IsEnabled changes later and notifies the view.
        /// </summary>
        public string Id { get; }
        public string DisplayName { get; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        public FeatureItem(string id, string displayName)
        {
            Id = id;
            DisplayName = displayName;
        }
    }
}
