/*
 * Backs a save-as-template dialog: the constructor pairs each template file on disk with the
 * template whose style matches its type, preselects the current template's file, and lists every
 * template style in sorted order. Picking a file copies its style and description into the
 * editable fields. SaveCommand stores the export choice in the settings when it changed and raises
 * SaveCommanded for the caller to do the saving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel;

public class SaveAsTemplateViewModel : BaseViewModel
{
	private bool _isExportToFileChecked;
	private ICommand _saveCommand;
	private TemplateFileViewModel _selectedTemplateFile;
	private string _selectedTemplateStyle;
	private string _templateDescription;
	private string _templateName;
	private BitmapImage _templateThumbnail;

	/// <summary>
	/// Template files builder constructor
	/// </summary>
	public SaveAsTemplateViewModel(IEnumerable<Lazy<ITemplate, ITemplateType>> templates, ProgramSettings settings, TemplateFile currentTemplate)
	{
		ProgramSettings = settings;
		IsExportToFileChecked = settings.ExportTemplateWhenSaved;
		// Listed once because the templates are walked twice, for matching files and for styles.
		var templateList = templates.ToList();

		foreach(var templateFile in DataUtils.GetTemplateFiles())
		{
			// The first template with a matching style wins; files whose type has no template are
			// left out of the list.
			var template = templateList
				.FirstOrDefault(t => t.Metadata.Style == templateFile.Type)?.Value;

			if(template is null) continue;

			TemplateFiles.Add(new TemplateFileViewModel(templateFile, template, null));
		}

		if(currentTemplate is not null)
		{
			// Matched by file name; with no match the selection and thumbnail stay null. Setting
			// the selection also fills style and description through its setter.
			SelectedTemplateFile = TemplateFiles.FirstOrDefault(x => x.File.Filename == currentTemplate.Filename);
			TemplateThumbnail = SelectedTemplateFile?.Thumbnail;
		}

		var styles = new List<string>();

		// One entry per template, so two templates sharing a style give two entries; sorting uses
		// the default string comparer.
		foreach(var template in templateList)
		{
			styles.Add(template.Metadata.Style);
		}

		styles.Sort();

		foreach(var style in styles)
		{
			TemplateStyles.Add(style);
		}
	}



	public ObservableCollection<TemplateFileViewModel> TemplateFiles { get; } = new();

	public ObservableCollection<string> TemplateStyles { get; } = new();

	public bool IsExportToFileChecked
	{
		get => _isExportToFileChecked;
		set
		{
			if(_isExportToFileChecked == value) return;
			_isExportToFileChecked = value;
			RaisePropertyChanged(nameof(IsExportToFileChecked));
		}
	}

	public ICommand SaveCommand => _saveCommand ??
								   (_saveCommand = new RelayCommand(() =>
										   {
											   // The setting is saved only when the checkbox
											   // differs from it, so an unchanged choice causes no
											   // write.
											   if(ProgramSettings.ExportTemplateWhenSaved != IsExportToFileChecked)
											   {
												   ProgramSettings.ExportTemplateWhenSaved = IsExportToFileChecked;
												   ProgramSettings.Save();
											   }
											   SaveCommanded?.Invoke(this, null);
										   },
										   () =>
										   {
											   // Saving needs a non-empty name and style; the
											   // description and selected file may be empty.
											   return !string.IsNullOrEmpty(TemplateName) && !string.IsNullOrEmpty(SelectedTemplateStyle);
										   }));

	public TemplateFileViewModel SelectedTemplateFile
	{
		get => _selectedTemplateFile;
		set
		{
			if(_selectedTemplateFile == value) return;
			_selectedTemplateFile = value;
			RaisePropertyChanged(nameof(SelectedTemplateFile));

			// Clearing the selection keeps the last style and description; the thumbnail is only
			// set in the constructor.
			if(_selectedTemplateFile is not null)
			{
				SelectedTemplateStyle = _selectedTemplateFile.Type;
				TemplateDescription = _selectedTemplateFile.Description;
			}
		}
	}

	public string SelectedTemplateStyle
	{
		get => _selectedTemplateStyle;
		set
		{
			if(_selectedTemplateStyle == value) return;
			_selectedTemplateStyle = value;
			RaisePropertyChanged(nameof(SelectedTemplateStyle));
		}
	}

	public string TemplateDescription
	{
		get => _templateDescription;
		set
		{
			if(_templateDescription == value)
				return;

			_templateDescription = value;
			RaisePropertyChanged(nameof(TemplateDescription));
		}
	}

	public string TemplateName
	{
		get => _templateName;
		set {
			if(_templateName == value) return;
			_templateName = value;
			RaisePropertyChanged(nameof(TemplateName));
		}
	}

	public BitmapImage TemplateThumbnail
	{
		get => _templateThumbnail;
		set
		{
			if(_templateThumbnail == value) return;
			_templateThumbnail = value;
			RaisePropertyChanged(nameof(TemplateThumbnail));
		}
	}

	public event EventHandler SaveCommanded;
}
