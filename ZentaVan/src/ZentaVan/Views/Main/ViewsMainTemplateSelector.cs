/*
 * Chooses the content template for the main area from a ViewsMain value, with one public template
 * property for each of the eight handled values.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZentaVan
{
    public class ViewsMainTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ConfigurationTemplate { get; set; }
        public DataTemplate MaintenanceTemplate { get; set; }
        public DataTemplate DatabaseTemplate { get; set; }
        public DataTemplate InventoryTemplate { get; set; }
        public DataTemplate TagTemplate { get; set; }
        public DataTemplate InfoTemplate { get; set; }

        public DataTemplate KInfoTemplate { get; set; }             // Dialogo
        public DataTemplate KConfigurationTemplate { get; set; }

        /// <summary>
        /// Items that are not a ViewsMain, and ViewsMain values without a case, return null. So
        /// does a matching case whose template property was never set.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is ViewsMain view)
            {
                switch (view)
                {
                    case ViewsMain.Configuration:
                        return ConfigurationTemplate;

                    case ViewsMain.Maintenance:
                        return MaintenanceTemplate;

                    case ViewsMain.Database:
                        return DatabaseTemplate;

                    case ViewsMain.Inventory:
                        return InventoryTemplate;

                    case ViewsMain.Tag:
                        return TagTemplate;

                    case ViewsMain.Info:
                        return InfoTemplate;

                    case ViewsMain.KInfo:
                        return KInfoTemplate;

                    case ViewsMain.KConfiguration:
                        return KConfigurationTemplate;
                }
            }
            return null;
        }
    }
}
