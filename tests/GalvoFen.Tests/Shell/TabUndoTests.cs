/*
 * Checks CommandUndo, which drives the top bar's undo, redo and history menu from command
 * properties on a tab's view model. Small test types play the view model: a command that records
 * each Execute argument and reports a settable CanExecute, and history steps that carry a label. A
 * view model that exposes undo without redo gets no CommandUndo at all.
 */
using System.Windows.Input;
using Xunit;

namespace GalvoFen.Tests.Shell;

/// <summary>Undo/redo of the fixed top bar for a tab whose view model only has commands (TabCommands' CommandUndo).</summary>
public class TabUndoTests
{
    /// <summary>
    /// Records every Execute argument, and Can sets what CanExecute returns. The event accessors do
    /// nothing, so no change notices are raised.
    /// </summary>
    public sealed class Cmd : ICommand
    {
        public bool Can = true;
        public readonly List<object?> Runs = new();
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? p) => Can;
        public void Execute(object? p) => Runs.Add(p);
    }

    public sealed class Step { public string Label { get; init; } = ""; }

    public sealed class EditorVm
    {
        internal readonly Cmd U = new(), R = new(), J = new();
        public ICommand UndoCommand => U;
        public ICommand RedoCommand => R;
        public ICommand JumpToHistoryCommand => J;
        /// <summary>
        /// The undo history labels that CommandUndo shows come from these entries.
        /// </summary>
        public IEnumerable<Step> BuildUndoOnlyHistoryEntries() => new[] { new Step { Label = "Vẽ tường" }, new Step { Label = "Dời cột" } };
    }

    public sealed class NoRedoVm { public ICommand UndoCommand { get; } = new Cmd(); }

    [Fact]
    public void Undo_runs_only_when_the_command_allows_and_history_jumps_to_the_chosen_step()
    {
        var vm = new EditorVm();
        var undo = CommandUndo.For(vm);

        undo.Undo();
        vm.U.Can = false;
        undo.Undo();
        // The second Undo was skipped because CanExecute turned false, and CanUndo now reflects
        // that.
        Assert.Single(vm.U.Runs);
        Assert.False(undo.CanUndo);

        var steps = undo.History(true);
        Assert.Equal(new[] { "Vẽ tường", "Dời cột" }, steps.Select(s => s.Item1));
        // Each history entry pairs a label with an action; running the second one sends its Step
        // to the jump command.
        steps[1].Item2();
        Assert.Equal("Dời cột", Assert.IsType<Step>(Assert.Single(vm.J.Runs)).Label);
        Assert.Null(undo.History(false));   // no redo step list: the menu shows its hint
    }

    [Fact]
    public void A_view_model_without_redo_has_no_tab_undo() => Assert.Null(CommandUndo.For(new NoRedoVm()));
}
