/*
 * Shows a time-format option as labelled samples of the current time and maps a chosen label back
 * to a TimeFormat. Formats is built in the same order as AllowedFormats, so an index in one
 * matches the other, and DisplayValue relies on this both ways. Choosing a different format sets
 * Value, announces DisplayValue and refreshes dependent controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel;

public class TemplateOptionTimeFormatViewModel : TemplateOptionViewModelBase
{
	/// <summary>
	/// The order here fixes the order of the labels in Formats and the lookup in DisplayValue.
	/// </summary>
	private static readonly List<TimeFormat> AllowedFormats = new()
	{
		TimeFormat.Default,
		TimeFormat.Short,
		TimeFormat.Hour12,
		TimeFormat.Hour24,
		TimeFormat.Military,
		TimeFormat.Numeric
	};

	/// <summary>
	/// Construct the view model with a calendar option in mind.<br />
	/// </summary>
	public TemplateOptionTimeFormatViewModel(TemplateOptionTimeFormat option, TemplateFileViewModel parent) : base(option, parent)
	{
		foreach(var format in AllowedFormats)
		{
			// Each label is a fixed prefix plus a sample of the time at construction, which does
			// not update later.
			var formattedTime = CalendarUtils.GetTimeString(format, DateTime.Now);

			switch(format)
			{
				case TimeFormat.Short:
					formattedTime = "Shortened (" + formattedTime + ")";
					break;
				case TimeFormat.Default:
					formattedTime = "System default (" + formattedTime + ")";
					break;
				case TimeFormat.Military:
					formattedTime = "Military (" + formattedTime + ")";
					break;
				case TimeFormat.Numeric:
					formattedTime = "Numeric (" + formattedTime + ")";
					break;
				case TimeFormat.Hour12:
					formattedTime = "12-hour (" + formattedTime + ")";
					break;
				case TimeFormat.Hour24:
					formattedTime = "24-hour (" + formattedTime + ")";
					break;
			}

			Formats.Add(formattedTime);
		}
	}

	public ObservableCollection<string> Formats { get; } = new();

	public string DisplayValue
	{
		get
		{
			// Finds the format's position in AllowedFormats and returns the label at the same
			// position in Formats.
			return Formats[AllowedFormats.IndexOf((TimeFormat)Value)];
		}
		set
		{
			var selectedValue = value;
			var currentValue  = (TimeFormat)Value;

			// Matching is by label prefix, since the sample time after it varies; a string with
			// none of the six prefixes changes nothing.
			if(selectedValue.StartsWith("System default"))
			{
				// Reselecting the current format does nothing, so dependent controls refresh only
				// on a real change.
				if(currentValue != TimeFormat.Default)
				{
					Value = TimeFormat.Default;
					RaisePropertyChanged(nameof(DisplayValue));
					RefreshDependentControls();
				}
			}
			else if(selectedValue.StartsWith("Shortened"))
			{
				if(currentValue != TimeFormat.Short)
				{
					Value = TimeFormat.Short;
					RaisePropertyChanged(nameof(DisplayValue));
					RefreshDependentControls();
				}
			}
			else if(selectedValue.StartsWith("12-hour"))
			{
				if(currentValue != TimeFormat.Hour12)
				{
					Value = TimeFormat.Hour12;
					RaisePropertyChanged(nameof(DisplayValue));
					RefreshDependentControls();
				}
			}
			else if(selectedValue.StartsWith("24-hour"))
			{
				if(currentValue != TimeFormat.Hour24)
				{
					Value = TimeFormat.Hour24;
					RaisePropertyChanged(nameof(DisplayValue));
					RefreshDependentControls();
				}
			}
			else if(selectedValue.StartsWith("Military"))
			{
				if(currentValue != TimeFormat.Military)
				{
					Value = TimeFormat.Military;
					RaisePropertyChanged(nameof(DisplayValue));
					RefreshDependentControls();
				}
			}
			else if(selectedValue.StartsWith("Numeric"))
			{
				if(currentValue != TimeFormat.Numeric)
				{
					Value = TimeFormat.Numeric;
					RaisePropertyChanged(nameof(DisplayValue));
					RefreshDependentControls();
				}
			}
		}
	}

	public override void ResetValue()
	{
		base.ResetValue();
		RaisePropertyChanged(() => DisplayValue);
	}
}
