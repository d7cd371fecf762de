/*
 * Wraps a ReportsVM built from services in the provider and exposes to the view its
 * report-creation entries and the list of reports it produces. Load must be awaited before
 * CreateReports is filled. ReportsVM reports finished or deleted reports through
 * ChangeAnswerReports, which applies them on the UI thread. The commands only forward to the
 * report item or creation entry they receive.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Threading;
using IxleZo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReportGeneratorLibrary.Models.Parametrs;
using ReportGeneratorLibrary.Services;
using System.Windows.Input;
using ReportGeneratorLibrary.Models;

namespace IxleZo.Controls.MapSurferReportGenerator.ViewModels
{
	internal class MapSurferReportGeneratorVM : ViewModelBase
	{
		private readonly ReportsVM _reportsVM;

		public ObservableCollection<CreateReportService> CreateReports { get; private set; }
		public ObservableCollection<ReportM> AnswerReports { get; private set; }

		public MapSurferReportGeneratorVM(IServiceProvider serviceProvider)
		{
			AnswerReports = new ObservableCollection<ReportM>();
			// ChangeAnswerReports is handed to ReportsVM as its callback, so AnswerReports changes
			// whenever ReportsVM reports an added or deleted report.
			_reportsVM = new ReportsVM(serviceProvider.GetService<ILoggerFactory>()!,
			serviceProvider.GetService<ILogger<ReportsVM>>()!,
			serviceProvider.GetService<IReportService>()!,
			ChangeAnswerReports);
		}

		public async Task Load(ReportFilters reportFilters)
		{
			await _reportsVM.Load(reportFilters);
			// CreateReports stays null until the first Load finishes and is replaced with a new
			// collection on every load, so the property change must be raised for bindings to pick
			// it up.
			CreateReports = new ObservableCollection<CreateReportService>(_reportsVM.CreateReports);
			this.RaisePropertyChanged(nameof(CreateReports));
		}

		public void CloseWS()
		{
			_reportsVM.CloseWS();
		}

		public ReportsVM ReportsVM => _reportsVM;

		private ICommand? _deleteReportCmd;
		public ICommand DeleteReportCmd => _deleteReportCmd ??= ReactiveCommand.Create<ReportM>(DeleteReport);
		private void DeleteReport(ReportM reportM)
		{
			// Items that are not ReportItemM are ignored here and in OpenFile.
			if (reportM is ReportItemM report)
				report.DeleteReport();
		}

		private ICommand? _openFileCmd;
		public ICommand OpenFileCmd => _openFileCmd ??= ReactiveCommand.CreateFromTask<ReportM>(OpenFile);
		private async Task OpenFile(ReportM reportM)
		{
			if (reportM is ReportItemM report)
				await report.OpenFile();
		}

		private ICommand? _createReportCmd;
		public ICommand CreateReportCmd => _createReportCmd ??= ReactiveCommand.Create<CreateReportService>(CreateReport);
		private void CreateReport(CreateReportService createReport)
		{
			if (createReport is not null)
				createReport.CreateReport();
		}

		private ICommand? _editPeriodCmd;
		public ICommand EditPeriodCmd => _editPeriodCmd ??= ReactiveCommand.Create<ReadOnlyCollection<Object>>(EditPeriod);
		private void EditPeriod(ReadOnlyCollection<Object> list)
		{
			// The command parameter must hold at least two items: the date parameter first and the
			// period argument second, which is passed on as its ToString text.
			var date = list[0] as DateAbstractParametrM;
			var param = list[1].ToString();
			date.EditPeriod(param);
			this.RaisePropertyChanged(nameof(CreateReports));
			this.RaisePropertyChanged("SecondDateInPerion");
			this.RaisePropertyChanged("Value");
		}

		private void ChangeAnswerReports(ReportItemAction reportItem)
		{
			// Changes are posted to the UI thread, and new reports go to index 0, so the newest
			// appears first.
			Dispatcher.UIThread.Post(() =>
			{
				if (reportItem.Deleted)
				{
					AnswerReports.Remove(reportItem.Report);
				}
				else
				{
					AnswerReports.Insert(0, reportItem.Report);
				}
				this.RaisePropertyChanged(nameof(AnswerReports));
			});
		}
	}
}
