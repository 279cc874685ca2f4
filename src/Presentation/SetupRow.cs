/*
 * Wraps a setup package as an install row whose selection is gated by CanSelect: the package must
 * support silent install and be in a state that still allows action.
 */
namespace PCOptimizer.Presentation;

internal sealed class SetupRow : Notify {
  private readonly UiCatalog text;
  private readonly SetupPackage package;
  private SetupState state;
  private bool selected;

  public SetupRow(UiCatalog t, SetupPackage package) { text = t; this.package = package; }
  internal SetupPackage Package => package;
  public string Key => package.Key;
  public string Name => text.Turkish ? package.NameTr : package.NameEn;
  public string Note => text.Turkish ? package.NoteTr : package.NoteEn;
  public string CategoryText => text["SetupCat" + package.Category];
  public string StatusText => text["SetupState" + state];
  public bool HasOfficialPage => package.OfficialUrl != null && state is not SetupState.NotForThisPc and not SetupState.ManualSourceNeeded;

  /// <summary>A package becomes selectable only when the verified local state permits a silent-only action.</summary>
  public bool CanSelect => package.SilentInstall && state is SetupState.Missing or SetupState.Unknown or SetupState.InstalledUnverified or SetupState.Failed or SetupState.Skipped;

  public bool IsSelected {
    // The getter re-checks CanSelect, so a stored true reads false whenever the current state
    // forbids selection.
    get => selected && CanSelect;
    set => Set(ref selected, value && CanSelect);
  }

  internal SetupState State {
    get => state;
    set {
      // Returns early when Set reports no change; otherwise it clears a selection the new state no
      // longer permits, then calls Refresh.
      if (!Set(ref state, value)) return;
      if (!CanSelect) selected = false;
      Refresh();
    }
  }
}
