namespace Updater.Common
{
    using System.Windows;

    /// <summary>
    /// DependencyObject lets screens bind to Settings, but ties this object to the thread that
    /// first reads Instance; reading or setting Settings from other threads throws.
    /// </summary>
    public class GlobalApplicationSettingsManager : DependencyObject
    {
        public ApplicationSettings Settings
        {
            get
            {
                return (ApplicationSettings)this.GetValue(SettingsProperty);
            }

            set
            {
                this.SetValue(SettingsProperty, value);
            }
        }

        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register(name: "Settings", propertyType: typeof(ApplicationSettings), ownerType: typeof(GlobalApplicationSettingsManager));

        /// <summary>
        /// Закрытый конструктор ограничивает создание объекта классом.
        /// </summary>
        private GlobalApplicationSettingsManager()
        {
            // The registered property has no default, so Settings stays null unless assigned here.
            this.Settings = new ApplicationSettings();
        }

        /// <summary>
        /// Статическая переменная хранит ссылку на экземпляр класса.
        /// </summary>
        protected static GlobalApplicationSettingsManager _Instance;

        /// <summary>
        /// static свойство - позволяет получить ссылку на экземпляр класса
        /// </summary>
        public static GlobalApplicationSettingsManager Instance => _Instance ?? (_Instance = new GlobalApplicationSettingsManager());
    }
}
