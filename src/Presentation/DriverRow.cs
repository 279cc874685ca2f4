/*
 * Wraps one driver update as a selectable row that shows a dash for an empty manufacturer, class
 * or date. Its status reads as the offered or firmware label until SetStatus supplies a result,
 * then as the catalog entry "DriverResult" plus that value.
 */
using System.Globalization;

namespace PCOptimizer.Presentation;

internal sealed class DriverRow : Notify {
  private readonly UiCatalog text;
  private readonly DriverUpdate update;
  private bool selected;
  private string status;

  /// <summary>
  /// Firmware updates start unselected and every other class starts selected, with the class
  /// compared without regard to case.
  /// </summary>
  public DriverRow(UiCatalog t, DriverUpdate update) { text=t; this.update = update; selected = !string.Equals(this.update.DriverClass,"Firmware",StringComparison.OrdinalIgnoreCase); }
  internal bool IsFirmware => string.Equals(update.DriverClass,"Firmware",StringComparison.OrdinalIgnoreCase);
  internal DriverUpdate Update => update;
  public string Title => update.Title;
  public string Manufacturer => update.Manufacturer.Length == 0 ? "—" : update.Manufacturer;
  public string DriverClass => update.DriverClass.Length == 0 ? "—" : update.DriverClass;
  public string DateText => update.Date?.ToString("d", CultureInfo.CurrentCulture) ?? "—";
  public string StatusText => status == null ? text[IsFirmware ? "DriverFirmware" : "DriverOffered"] : text["DriverResult" + status];
  public bool IsSelected {
    get => selected;
    set => Set(ref selected, value);
  }
  /// <summary>
  /// Raises a change for StatusText, because status has no property setter that would notify on its
  /// own.
  /// </summary>
  internal void SetStatus(string value) { status = value; Changed(nameof(StatusText)); }
}
