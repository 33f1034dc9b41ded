using System;
using System.Linq.Expressions;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Taskbar;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel;

/// <summary>
/// Mirrors an IStatus's progress and description into bindable properties and into the Windows
/// taskbar progress bar.
/// </summary>
public class StatusViewModel : BaseViewModel
{
	private readonly Dispatcher _dispatcher;
	private double _percentComplete;
	private string _description;

	/// <summary>
	/// Construct the view model with a status to subscribe to, and a dispatcher to update the status on. 
	/// </summary>
	public StatusViewModel(IStatus status, Dispatcher dispatcher)
	{
		// A null status is accepted, but then nothing ever updates these properties.
		if(status != null)
		{
			status.StatusChanged += Status_StatusChanged;
		}

		_dispatcher = dispatcher;
	}

	public double PercentComplete
	{
		get => _percentComplete;
		private set
		{
			// Changes of 0.5 or less are ignored, which limits notifications and taskbar calls.
			// For example, going from 40 to 40.4 keeps 40.
			if(Math.Abs(_percentComplete - value) > .5)
			{
				_percentComplete = value;
				RaisePropertyChanged(nameof(PercentComplete));
				RaisePropertyChanged(() => Title);

				/***Manage the taskbar animation***/
				if(TaskbarManager.IsPlatformSupported == false) return;

				var instance = TaskbarManager.Instance;

				// At 99.5 or above the taskbar bar is removed instead of being left full.
				if(PercentComplete >= 99.5)
				{
					instance.SetProgressState(TaskbarProgressBarState.NoProgress);
				}
				else
				{
					instance.SetProgressValue(Convert.ToInt32(PercentComplete), 100);
				}
			}
		}
	}

	public string Description
	{
		get => _description;
		set
		{
			if(_description == value)
				return;

			_description = value;
			RaisePropertyChanged(nameof(Description));
			RaisePropertyChanged(() => Title);
		}
	}

	/// <summary>
	/// F0 rounds to a whole percent, so 42.6 shows as "43%".
	/// </summary>
	public string Title => $"Creating Calendar... {_percentComplete:F0}%";

	/***********************************
	* Private methods
	***********************************/

	/// <summary>
	/// Update the progress and description to reflect the message and percentage passed from the status object.
	/// </summary>
	private async void Status_StatusChanged(object sender, EventArgs e)
	{
		// this needs to run in the main UI thread
		await _dispatcher.InvokeAsync(() =>
		{
			// The sender is cast to IStatus, so the event must be raised by the status object
			// itself.
			var status = (IStatus)sender;

			PercentComplete = status.PercentComplete;
			Description = status.StatusDescription.Trim();
		});
	}
}
