using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalroNex.Models
{   /// <summary>
    /// Provides the the details for constructing the Preview section on the Project Page
    /// return data included the representation for AnnotationType, a Title for the Header, a boolean to determin if the preview section/cell can be visible if it has data or not, and the Data Collection for Preview images if exists on the collection
    /// This will contain the code for the data logic
    /// </summary>
    public class AnnotationThumbnailGroup : INotifyPropertyChanged
    {
        public AnnotationThumbnailGroup(string groupLabel, string profileNumber)
        {
            GroupLabel = groupLabel;
            ProfileNumber = profileNumber;
        }
        public string GroupLabel { get; set; }
        public string NoAnnotationsText { get; set; }
        /// <summary>
        /// Computed on every read; no change notification is raised when the list changes.
        /// </summary>
        public bool NoAnnotations { get => AnnotationThumbnailList == null || AnnotationThumbnailList.Count == 0; }
        public string ProfileNumber { get; set; }
        /// <summary>
        /// Zero marks a group that is kept but not shown.
        /// </summary>
        public int RowSize { get; set; } // rwaSize of zero indicates is not for display on UI
        /// <summary>
        /// Null and empty are both treated as "no annotations".
        /// </summary>
        public ObservableCollection<AnnotationThumbnail> AnnotationThumbnailList { get; set; } //list of annot files for this type - eg photo
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
        
        private AnnotationThumbnail _selectedAnnotationThumbnail;
        public AnnotationThumbnail SelectedAnnotationThumbnail
        {
            get => _selectedAnnotationThumbnail;
            set
            {
                // Notifies on every set, even when the same item is assigned again.
                _selectedAnnotationThumbnail = value;
                OnPropertyChanged("SelectedAnnotationThumbnail");
            }
        }
}
}
