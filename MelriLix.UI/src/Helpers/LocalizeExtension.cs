/*
 * Supplies localized text to XAML properties and rewrites it whenever the language changes.
 * ProvideValue returns the current string for Key and, when the target is a DependencyProperty on
 * a DependencyObject, records the extension in a static list of weak references and pins it to its
 * element. One static handler on LocalizationService.LanguageChanged then walks that list and
 * pushes the new string into each surviving target.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using MelriLix.Core.Localization;

namespace MelriLix.UI.Helpers
{
    public class LocalizeExtension : MarkupExtension
    {
        private static readonly List<WeakReference<LocalizeExtension>> _instances =
            new List<WeakReference<LocalizeExtension>>();
        /// <summary>
        /// Set by the first ProvideValue so the static handler is subscribed once per process;
        /// nothing resets it.
        /// </summary>
        private static bool _eventRegistered;

        /// <summary>
        /// Keeps each tracked extension alive exactly as long as the element it targets.
        /// </summary>
        private static readonly ConditionalWeakTable<DependencyObject, List<LocalizeExtension>> _owners =
            new ConditionalWeakTable<DependencyObject, List<LocalizeExtension>>();

        private DependencyObject _targetObject;
        private DependencyProperty _targetProperty;

        public LocalizeExtension()
        {
        }

        public LocalizeExtension(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (!_eventRegistered)
            {
                LocalizationService.LanguageChanged += OnLanguageChanged;
                _eventRegistered = true;
            }

            var service = serviceProvider.GetService(typeof(IProvideValueTarget))
                as IProvideValueTarget;
            if (service != null)
            {
                _targetObject = service.TargetObject as DependencyObject;
                _targetProperty = service.TargetProperty as DependencyProperty;
                if (_targetObject != null && _targetProperty != null)
                {
                    _instances.Add(new WeakReference<LocalizeExtension>(this));
                    // _instances holds only weak references, so this entry is what ties the
                    // extension's lifetime to the element and lets it still be refreshed later.
                    _owners.GetValue(_targetObject, k => new List<LocalizeExtension>()).Add(this);
                }
            }

            // Targets that are not a dependency property on a DependencyObject still get this
            // string, but they are never refreshed.
            return LocalizationService.Get(Key);
        }

        private void UpdateTarget()
        {
            if (_targetObject == null || _targetProperty == null) return;

            var value = LocalizationService.Get(Key);
            // Off the element's thread the string is read now but written through BeginInvoke, so
            // the property changes asynchronously on the dispatcher thread.
            if (_targetObject.Dispatcher != null && !_targetObject.Dispatcher.CheckAccess())
            {
                _targetObject.Dispatcher.BeginInvoke(new Action(() => SetValue(value)));
            }
            else
            {
                SetValue(value);
            }
        }

        private void SetValue(object value)
        {
            var target = _targetObject;
            if (target != null && _targetProperty != null)
            {
                target.SetValue(_targetProperty, value);
            }
        }

        private static void OnLanguageChanged(object sender, EventArgs e)
        {
            // Rebuilding the list is the only place where references to collected extensions are
            // removed.
            var alive = new List<WeakReference<LocalizeExtension>>();
            foreach (var weak in _instances)
            {
                if (weak.TryGetTarget(out var extension))
                {
                    extension.UpdateTarget();
                    alive.Add(weak);
                }
            }

            _instances.Clear();
            _instances.AddRange(alive);
        }
    }
}
