/*
 * The user-scoped application settings: the property writer's two property names and the date of
 * the first start.
 */
using System;
using System.Configuration;

namespace PropertyManagerAddIn.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Setting_PartQuantity
        {
            get => (string)this[nameof(Setting_PartQuantity)];
            set => this[nameof(Setting_PartQuantity)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Setting_TotalBodyQuantity
        {
            get => (string)this[nameof(Setting_TotalBodyQuantity)];
            set => this[nameof(Setting_TotalBodyQuantity)] = value;
        }

        /// <summary>DateTime.MinValue until the first start sets it.</summary>
        [UserScopedSetting]
        public DateTime StartDate
        {
            get => (DateTime)this[nameof(StartDate)];
            set => this[nameof(StartDate)] = value;
        }
    }
}
