/*
 * Presents one setup pack as a read-only row whose name and note follow the catalog's Turkish
 * flag, with English text otherwise.
 */
namespace PCOptimizer.Presentation;

internal sealed class PackRow : Notify {
  private readonly UiCatalog text;
  private readonly SetupCatalog.SetupPack pack;
  public PackRow(UiCatalog t, SetupCatalog.SetupPack pack) { text = t; this.pack = pack; }
  internal SetupCatalog.SetupPack Pack => pack;
  public string Key => pack.Key;
  public string Name => text.Turkish ? pack.NameTr : pack.NameEn;
  public string Note => text.Turkish ? pack.NoteTr : pack.NoteEn;
}
