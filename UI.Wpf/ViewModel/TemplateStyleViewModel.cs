/*
 * Represents one named group of template files in the list, either a template style or the
 * Favorites group. The group tracks IsEmpty from its collection's change events. InsertTemplate
 * keeps the files ordered by title using ordinal comparison and replaces any file that has the
 * same title. Expanding the group selects its first file.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using GalaSoft.MvvmLight;
using Pribedex.PrintableCal.Interfaces;
using UI.Wpf.Properties;

namespace UI.Wpf.ViewModel
{
    public class TemplateStyleViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts as true to match the empty collection; the CollectionChanged handler keeps it in
        /// step after that.
        /// </summary>
        private bool _isEmpty = true;
        private bool _isExpanded;
        private bool _isFiltered;
        private bool _isSelected;

        public TemplateStyleViewModel(string name, ITemplate template)
        {
            Icon = template?.Icon;
            Name = name;
            TemplateFiles.CollectionChanged += TemplateFiles_CollectionChanged;
        }

        public Image Icon { get; private set; }

        public bool IsEmpty
        {
            get { return _isEmpty; }
            set
            {
                if (_isEmpty != value)
                {
                    _isEmpty = value;
                    RaisePropertyChanged("IsEmpty");
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    RaisePropertyChanged("IsExpanded");

                    // The first file is selected only when the group expands; a caller can select
                    // a different one afterwards.
                    if (_isExpanded)
                    {
                        var selected = TemplateFiles.FirstOrDefault();
                        if (selected != null) selected.IsSelected = true;
                    }
                }
            }
        }

        public bool IsFiltered
        {
            get { return _isFiltered; }
            set
            {
                if (_isFiltered != value)
                {
                    _isFiltered = value;
                    RaisePropertyChanged("IsFiltered");
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        public string Name { get; }

        public ObservableCollection<TemplateFileViewModel> TemplateFiles { get; } = new ObservableCollection<TemplateFileViewModel>();

        public static TemplateStyleViewModel CreateFavorites()
        {
            // The Favorites group has no template, so the constructor leaves Icon null, and the
            // resource icon is set right after the constructor runs.
            return new TemplateStyleViewModel("Favorites", null){ Icon = Resources.favorites};
        }

        public override void Cleanup()
        {
            // After this, IsEmpty no longer follows changes to TemplateFiles.
            TemplateFiles.CollectionChanged -= TemplateFiles_CollectionChanged;
        }

        public void InsertTemplate(TemplateFileViewModel template)
        {
            var inserted = false;

            // The titles are compared with ==, so a match must be exact and case-sensitive.
            var sameTitleTemplate = TemplateFiles.FirstOrDefault(x => x.Title == template.Title);

            if (sameTitleTemplate != null)
            {
                // Inserting at the old index before removing keeps the position. For example, [A,
                // B, C] with a new B becomes [A, B', B, C] and then [A, B', C].
                TemplateFiles.Insert(TemplateFiles.IndexOf(sameTitleTemplate), template);
                TemplateFiles.Remove(sameTitleTemplate);
                return;
            }

            foreach (var tfvm in TemplateFiles)
            {
                // Inserts before the first title that sorts after the new one. For example,
                // [Apple, Cherry] with Banana becomes [Apple, Banana, Cherry]. Because the
                // comparison is ordinal, "Zeta" sorts before "alpha".
                if (string.Compare(tfvm.Title, template.Title, StringComparison.Ordinal) > 0)
                {
                    TemplateFiles.Insert(TemplateFiles.IndexOf(tfvm), template);
                    inserted = true;
                    break;
                }
            }

            if (!inserted)
            {
                // Appended when no existing title sorts after it, which includes the empty list.
                TemplateFiles.Add(template);
            }
        }

        private void TemplateFiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            IsEmpty = TemplateFiles.Count == 0;
        }
    }
}
