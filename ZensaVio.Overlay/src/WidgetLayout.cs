/*
 * Computes where widget cards go on a monitor, working in device pixels from card sizes converted
 * at the monitor scale. Positions are card top-lefts shifted up-left by the outline room, which
 * gives window coordinates. Screen and WorkArea fetch the monitor bounds and scale. Middle,
 * FirstFree and Defaults choose positions that avoid cards already taken. Where turns a window
 * position into a phrase such as "top left".
 */
namespace ZensaVio.Overlay;

public static class WidgetLayout
{
 public const int TopMargin = 120;
 public const int EdgeMargin = 16;
 public const int Gap = 0;

 public static bool Screen(nint monitor, out DeviceRect screen, out double scale)
 {
 screen = default;
 scale = 1;
 // If the monitor lookup fails, the method returns false with an empty rectangle and scale 1.
 if (!Native.TryMonitor(monitor, out var mi))
  return false;
 scale = Native.ScaleForMonitor(monitor, 1);
 var r = mi.rcMonitor;
 screen = new DeviceRect(r.left, r.top, r.right, r.bottom);
 return true;
 }

 public static bool WorkArea(nint monitor, out DeviceRect work, out double scale)
 {
 work = default;
 scale = 1;
 if (!Native.TryMonitor(monitor, out var mi))
  return false;
 scale = Native.ScaleForMonitor(monitor, 1);
 var r = mi.rcWork;
 work = new DeviceRect(r.left, r.top, r.right, r.bottom);
 return true;
 }

 public static (int X, int Y) Middle(DeviceRect work, double scale, string size,
 IEnumerable<DeviceRect> takenCards)
 {
 var outer = WidgetSizes.Of(size);
 int w = OverlayMath.ToDevice(outer.Width, scale);
 int h = OverlayMath.ToDevice(outer.Height, scale);
 int room = OverlayMath.ToDevice(WidgetWindow.OutlineRoom, scale);
 int cx = (work.Left + work.Right) / 2 - w / 2;
 int cy = (work.Top + work.Bottom) / 2 - h / 2;
 var taken = takenCards.ToList();

 // These are offsets in whole card widths and heights from the centred slot: the centre is tried
 // first, then its neighbours, then slots two cards to either side, then the row above.
 var spirals = new (int, int)[]
 {
 (0, 0), (1, 0), (-1, 0), (0, 1), (1, 1), (-1, 1),
 (2, 0), (-2, 0), (0, -1), (1, -1), (-1, -1)
 };
 foreach (var (ox, oy) in spirals)
 {
 int x = cx + ox * w, y = cy + oy * h;
 if (!Fits(x, y))
  continue;
 return (x - room, y - room);
 }
 // If no slot fits, the plain centre is returned even though it overlaps.
 return (cx - room, cy - room);

 // The overlap test uses half-open edges, so cards that only touch do not count as overlapping.
 bool Fits(int x, int y) =>
 x >= work.Left && y >= work.Top && x + w <= work.Right && y + h <= work.Bottom &&
 !taken.Any(t => x < t.Right && t.Left < x + w && y < t.Bottom && t.Top < y + h);
 }

 public static (int X, int Y)? FirstFree(DeviceRect work, double scale, string size,
 IEnumerable<DeviceRect> takenCards)
 {
 var outer = WidgetSizes.Of(size);
 int w = OverlayMath.ToDevice(outer.Width, scale);
 int h = OverlayMath.ToDevice(outer.Height, scale);
 int room = OverlayMath.ToDevice(WidgetWindow.OutlineRoom, scale);
 int margin = OverlayMath.ToDevice(EdgeMargin, scale);
 int startX = work.Left + margin, startY = work.Top + OverlayMath.ToDevice(TopMargin, scale);
 int colW = OverlayMath.ToDevice(124, scale), rowH = OverlayMath.ToDevice(56, scale);

 // A step of zero or less would stop the scan loops from advancing, so null is returned instead.
 if (colW <= 0 || rowH <= 0)
  return null;
 var taken = takenCards.ToList();
 // The grid is scanned column by column, in steps of 124x56 DIPs converted to device pixels, from
 // the top-left start. The first cell where the card stays inside the margins and overlaps no
 // taken card wins.
 for (int x = startX; x + w <= work.Right - margin; x += colW)
 {
 for (int y = startY; y + h <= work.Bottom - margin; y += rowH)
 {
  bool taken1 = taken.Any(t =>
  x < t.Right && t.Left < x + w && y < t.Bottom && t.Top < y + h);
  if (!taken1)
  return (x - room, y - room);
 }
 }
 return null;
 }

 public static string Where(DeviceRect work, double scale, string size, int windowX, int windowY)
 {
 var outer = WidgetSizes.Of(size);
 int room = OverlayMath.ToDevice(WidgetWindow.OutlineRoom, scale);
 double centerX = windowX + room + OverlayMath.ToDevice(outer.Width, scale) / 2.0;
 double centerY = windowY + room + OverlayMath.ToDevice(outer.Height, scale) / 2.0;

 // Math.Max keeps a zero-width or zero-height work area from dividing by zero.
 double fx = (centerX - work.Left) / Math.Max(1, work.Right - work.Left);
 double fy = (centerY - work.Top) / Math.Max(1, work.Bottom - work.Top);

 // Each axis is split into thirds. For example, a centre at 10% across and 50% down gives h =
 // "left" and v = "", so the result is "the left side".
 string h = fx < 1.0 / 3 ? "left" : fx > 2.0 / 3 ? "right" : "";
 string v = fy < 1.0 / 3 ? "top" : fy > 2.0 / 3 ? "bottom" : "";
 return (v, h) switch
 {
 ("", "") => "the middle",
 ("", _) => $"the {h} side",
 (_, "") => $"the {v} middle",
 _ => $"{v} {h}"
 };
 }

 public static Dictionary<string, (int X, int Y)> Defaults(DeviceRect work, double scale,
 IEnumerable<(string Id, string Size)> widgets)
 {
 var map = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
 int room = OverlayMath.ToDevice(WidgetWindow.OutlineRoom, scale);
 int originX = work.Left + OverlayMath.ToDevice(EdgeMargin, scale);
 int originY = work.Top + OverlayMath.ToDevice(TopMargin, scale);
 int x = originX, y = originY;
 int colWidth = 0, gap = OverlayMath.ToDevice(Gap, scale);
 int overlaps = 0;

 foreach (var (id, size) in widgets)
 {
 var outer = WidgetSizes.Of(size);
 int w = OverlayMath.ToDevice(outer.Width, scale);
 int h = OverlayMath.ToDevice(outer.Height, scale);
 // A new column starts only once the current one holds at least one card. Because of that, a card
 // taller than the whole work area still gets placed.
 if (y != originY && y + h > work.Bottom - OverlayMath.ToDevice(EdgeMargin, scale))
 {
  x += colWidth + gap;
  y = originY;
  colWidth = 0;
 }
 if (x + w > work.Right - OverlayMath.ToDevice(EdgeMargin, scale))
 {
  // Cards that run past the right edge are cascaded from the origin in steps of 24. At scale 1,
  // the third overflow is offset by 72. Each axis is clamped so the card stays on screen.
  int offset = OverlayMath.ToDevice(24, scale) * ++overlaps;
  int fx = Math.Min(originX + offset, Math.Max(originX, work.Right - w - room));
  int fy = Math.Min(originY + offset, Math.Max(work.Top, work.Bottom - h - room));
  map[id] = (fx - room, fy - room);
  continue;
 }

 map[id] = (x - room, y - room);
 // The column width tracks the widest card so far, so the next column clears all of them.
 y += h + gap;
 colWidth = Math.Max(colWidth, w);
 }
 return map;
 }
}
