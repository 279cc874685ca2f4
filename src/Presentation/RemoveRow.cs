/*
 * Wraps one setup package as a removal row that starts selected and shows the Turkish or English
 * name by the catalog flag.
 */
namespace PCOptimizer.Presentation;

internal sealed class RemoveRow : Notify {
  private readonly UiCatalog text;
  private readonly SetupPackage package;
  private bool selected;

  public RemoveRow(UiCatalog t, SetupPackage package) { text = t; this.package = package; selected = true; }
  internal SetupPackage Package => package;
  public string Name => text.Turkish ? package.NameTr : package.NameEn;
  public bool IsSelected {
    get => selected;
    set => Set(ref selected, value);
  }
}
