/*
 * The reading options the table's checkboxes bind two-way. Each raises PropertyChanged, since the
 * window resets them on close and the boxes must follow.
 */
using Xarial.XToolkit.Wpf;

namespace PropertyManagerAddIn
{
    public class OptionsForReading : ObservableObject
    {
        private bool m_IncludeCutList;
        private bool m_IncludeAssemblies;
        private bool m_IncludeToolBox;
        private bool m_IncludeBomExcluded;
        private bool m_IncludeAllConfigs;
        private bool m_IncludeOnlyMain;
        private bool m_IsThisPartMode;

        public bool IncludeCutList { get => m_IncludeCutList; set { m_IncludeCutList = value; OnPropertyChanged(nameof(IncludeCutList)); } }
        public bool IncludeAssemblies { get => m_IncludeAssemblies; set { m_IncludeAssemblies = value; OnPropertyChanged(nameof(IncludeAssemblies)); } }
        public bool IncludeToolBox { get => m_IncludeToolBox; set { m_IncludeToolBox = value; OnPropertyChanged(nameof(IncludeToolBox)); } }
        public bool IncludeBomExcluded { get => m_IncludeBomExcluded; set { m_IncludeBomExcluded = value; OnPropertyChanged(nameof(IncludeBomExcluded)); } }
        public bool IncludeAllConfigs { get => m_IncludeAllConfigs; set { m_IncludeAllConfigs = value; OnPropertyChanged(nameof(IncludeAllConfigs)); } }
        public bool IncludeOnlyMain { get => m_IncludeOnlyMain; set { m_IncludeOnlyMain = value; OnPropertyChanged(nameof(IncludeOnlyMain)); } }
        /// <summary>True when the active model is a part; set by the view model from the document type.</summary>
        public bool IsThisPartMode { get => m_IsThisPartMode; set { m_IsThisPartMode = value; OnPropertyChanged(nameof(IsThisPartMode)); } }
    }
}
