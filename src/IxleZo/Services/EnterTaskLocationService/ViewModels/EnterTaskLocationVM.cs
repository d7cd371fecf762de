/*
 * View model for a dialog where the user types a task location as longitude and latitude text.
 * Each coordinate setter parses the text, checks its range and rebuilds the MapPoint with the
 * dialog title, while a failed entry sets an error flag that disables Apply. Apply and Cancel
 * close the Window passed as the command parameter with true or false.
 */
using Avalonia.Controls;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Models.TaskModels.Map;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.LocalizationService;
using MsBox.Avalonia.ViewModels.Commands;
using System;
using System.Globalization;
using System.Windows.Input;

namespace IxleZo.Services.EnterTaskLocationService.ViewModels
{
    internal class EnterTaskLocationVM : ViewModelBase
    {
		private bool _hasLngError;
		private bool _hasLatError;
		private string _title;
		private MapPoint _taskPoint;
		private ICommand? _apply_click;
		private ICommand? _cancel_click;

		public EnterTaskLocationVM(
				string title, 
				ILocalizationService ls,
				ICurrentUserProvider currentUserProvider)
		{
			_title = title;
		}

		public MapPoint TaskPoint
		{
			get => _taskPoint;
			set
			{
				// Lng and Lat are read from the point, so bound text refreshes whenever the whole
				// point is replaced.
				OnPropertyChanged(ref _taskPoint, value, () => TaskPoint);
				OnPropertyChanged(() => Lng);
				OnPropertyChanged(() => Lat);
			}
		}

		public bool HasLngError
		{
			get => _hasLngError;
			set
			{
				OnPropertyChanged<bool>(ref _hasLngError, value, () => HasLngError);
			}
		}

		public bool HasLatError
		{
			get => _hasLatError;
			set
			{
				OnPropertyChanged<bool>(ref _hasLatError, value, () => HasLatError);
			}
		}

		public string? Lng
		{
			get => _taskPoint.X.ToString();
			set
			{
				if (value == null)
				{
					return;
				}

				// Dot and comma both become the current culture's separator, so "12.5" and "12,5"
				// parse alike; if parsing fails, x stays 0.
				double.TryParse(value.ToString().Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out double x);

				// Since 0 is also the parse-failure value, an input of exactly 0 is rejected;
				// "200" fails the range check.
				if (x == 0 || x > 180 || x < -180)
				{
					HasLngError = true;
					// Thrown after the flag is set, leaving _taskPoint with its previous X.
					throw new Exception("Incorrect double representing string");
				}

				// Keeps Y and stamps the point with the dialog title.
				_taskPoint = new MapPoint(x, _taskPoint.Y, _title);
				OnPropertyChanged(() => Lng);

				HasLngError = false;
			}
		}

		public string? Lat
		{
			get => _taskPoint.Y.ToString();
			set
			{
				if (value == null)
				{
					return;
				}

				double.TryParse(value.ToString().Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out double y);

				// Same rules as Lng, with the range limited to -90..90.
				if (y == 0 || y > 90 || y < -90)
				{
					HasLatError = true;
					throw new Exception("Incorrect double representing string");
				}

				_taskPoint = new MapPoint(_taskPoint.X, y, _title);
				OnPropertyChanged(() => Lat);
				HasLatError = false;
			}
		}


		public ICommand ApplyClickCmd
		{
			get
			{
				// Created once and reused on later reads.
				if (_apply_click == null)
					_apply_click = new RelayCommand(Apply, CanApply);
				return _apply_click;
			}
		}
		private bool CanApply(object? obj)
		{
			// A flag clears only after a later valid entry for that coordinate.
			return !HasLatError && !HasLngError;
		}
		private void Apply(object? obj)
        {
			// The Window is the dialog itself, closed with result true.
			if (obj is Window window)
			{
				window.Close(true);
			}
		}

		public ICommand CancelClickCmd
		{
			get
			{
				if (_cancel_click == null)
					_cancel_click = new RelayCommand(Cancel);
				return _cancel_click;
			}
		}
		private void Cancel(object? obj)
		{
			if (obj is Window window)
			{
				// Result false lets the caller tell cancel from apply.
				window.Close(false);
			}
		}
	}
}
