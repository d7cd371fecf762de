/*
 * Holds the clusters offered in a cluster-picking dialog and the one the user selects, and exposes
 * two commands that close the window passed as their parameter. Apply closes it with true and
 * Cancel closes it with false, so whoever opened the window learns whether a choice was confirmed.
 */
using Avalonia.Controls;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.ViewModels;
using ReactiveUI;
using System.Collections.Generic;
using System.Windows.Input;

namespace IxleZo.Controls.ChangeCluster.VM;
internal class ChangeClusterVM : ViewModelBase
{
    #region Field

    private readonly IEnumerable<Cluster> _clusters;
    private readonly User _user;
    private Cluster _selectCluster;
    #endregion

    #region Constructors
    public ChangeClusterVM(User user, IEnumerable<Cluster> clusters)
    {
        _user = user;
        _clusters = clusters;
    }
    #endregion

    public IEnumerable<Cluster> Clusters { get => _clusters; }
    public Cluster SelectCluster
    {
        get => _selectCluster;
        set => this.OnPropertyChanged(ref _selectCluster, value, () => SelectCluster);
    }

    #region Command
    private ICommand _applyCmd;
    /// <summary>
    /// The command is built on first read and then cached. Its can-execute stream is re-evaluated
    /// whenever SelectCluster changes, so Apply stays disabled until a cluster is chosen.
    /// </summary>
    public ICommand ApplyCmd => _applyCmd ?? (_applyCmd = ReactiveCommand.Create<Window>(Apply, this.WhenAny(w => w.SelectCluster, w => SelectCluster is not null)));

    private void Apply(Window window)
    {
        // The true passed to Close becomes the dialog result that the code which opened the window
        // receives.
        window.Close(true);
    }

    private ICommand _cancelCmd;
    public ICommand CancelCmd => _cancelCmd ?? (_cancelCmd = ReactiveCommand.Create<Window>(Cancel));

    private void Cancel(Window window)
    {
        window.Close(false);
    }
    #endregion
}
