/*
 * Hands out shared GDI+ pens, solid brushes and pixel-unit fonts, creating each on its first
 * request and returning the same instance for later requests with the same key. All three
 * dictionaries share one count against the fixed ceiling MAX_GDI_OBJECTS. Once that ceiling is
 * reached, each new object first evicts and disposes one existing entry, taken from pens while any
 * exist, then brushes, then fonts. Each getter also remembers the last key it served as a
 * one-entry shortcut, which eviction and the Clear methods null out. Returned objects stay owned
 * by the cache, so callers should not dispose them.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TrackMap3D;

public static class GDIObjectCache
{
  private static readonly Dictionary<long, Pen> _pens = new();
  private static readonly Dictionary<long, Brush> _brushes = new();
  private static readonly Dictionary<string, Font> _fonts = new();
  private const int MAX_GDI_OBJECTS = 9000;
  private static int _count = 0;
  private static int _maxObjects = MAX_GDI_OBJECTS;
  private const double MAX_PEN_WIDTH = 1024;

  private static long _lastUsedPenKey = 0;
  private static Pen _lastUsedPen = null;

  private static long _lastUsedBrushKey = 0;
  private static Brush _lastUsedBrush = null;

  private static string _lastUsedFontKey = null;
  private static Font _lastUsedFont = null;

  public static Pen GetPen(int argb, int width) => GetPen(argb, (float)width);

  public static Pen GetPen(int argb, float width)
  {
    // The width becomes a fraction of MAX_PEN_WIDTH clamped to 0..1, so any width of 1024 or more
    // produces the same key bits.
    double r = width / MAX_PEN_WIDTH;

    if (r > 1)
      r = 1;
    else if (r < 0)
      r = 0;

    // The scaled width fills the upper 32 bits of the key. The ARGB value is cast to uint so that
    // an alpha of 128 or more does not sign-extend into those bits. For example, width 2 gives
    // 4294967294 * 2 / 1024 ≈ 8388607.996, which truncates to 8388607.
    long keyAdjust = (uint)(4294967294d * r);
    long key = keyAdjust << 32 | (uint)argb;

    if (_lastUsedPenKey == key && _lastUsedPen != null)
      return _lastUsedPen;

    if (!_pens.TryGetValue(key, out Pen p))
    {
      p = new Pen(Color.FromArgb(argb), width);

      // Below the ceiling the count grows. Otherwise one entry is evicted before adding, so the
      // count stays at the ceiling.
      if (_count < MAX_GDI_OBJECTS)
      {
        _pens.Add(key, p);
        _count++;
      }
      else
      {
        RemoveOldestObject();
        _pens.Add(key, p);
      }
    }

    _lastUsedPenKey = key;
    _lastUsedPen = p;
    return p;
  }

  public static Brush GetBrush(int argb)
  {
    // Brushes live in their own dictionary, so these sign-extended keys cannot collide with pen
    // keys.
    long key = argb;

    if (_lastUsedBrushKey == key && _lastUsedBrush != null)
      return _lastUsedBrush;

    if (!_brushes.TryGetValue(key, out Brush b))
    {
      b = new SolidBrush(Color.FromArgb(argb));
      if (_count < MAX_GDI_OBJECTS)
      {
        _brushes.Add(key, b);
        _count++;
      }
      else
      {
        RemoveOldestObject();
        _brushes.Add(key, b);
      }
    }

    _lastUsedBrushKey = key;
    _lastUsedBrush = b;
    return b;
  }

  public static Font GetFont(string family, float size, bool bold, bool italic)
  {
    // An empty family or a size of zero or less yields null and caches nothing.
    if (string.IsNullOrEmpty(family) || size <= 0)
      return null;

    // Sizes are rounded to tenths. "Arial" at 12.34, bold, not italic gives "ArialB123"; 12.31
    // maps to the same key and gets the font created first.
    string key = $"{family}{(bold ? "B" : string.Empty)}{(italic ? "I" : string.Empty)}{(int)System.Math.Round(size * 10)}";

    if (_lastUsedFontKey == key && _lastUsedFont != null)
      return _lastUsedFont;

    if (!_fonts.TryGetValue(key, out Font f))
    {
      // 1 is FontStyle.Bold.
      FontStyle fs = (FontStyle)(bold ? 1 : 0);
      if (italic)
        fs |= FontStyle.Italic;

      f = new Font(family, size, fs, GraphicsUnit.Pixel);

      if (_count < MAX_GDI_OBJECTS)
      {
        _fonts.Add(key, f);
        _count++;
      }
      else
      {
        RemoveOldestObject();
        _fonts.Add(key, f);
      }
    }

    _lastUsedFontKey = key;
    _lastUsedFont = f;
    return f;
  }

  /// <summary>
  /// The first entry in the dictionary's enumeration order is removed. If it is the remembered
  /// last-used object, the shortcut is cleared so it can never hand back a disposed object.
  /// </summary>
  private static void RemoveOldestObject()
  {
    if (_pens.Count > 0)
    {
      Pen p = _pens.First().Value;
      p.Dispose();
      _pens.Remove(_pens.First().Key);
      if (p == _lastUsedPen)
        _lastUsedPen = null;
    }
    else if (_brushes.Count > 0)
    {
      Brush b = _brushes.First().Value;
      b.Dispose();
      _brushes.Remove(_brushes.First().Key);
      if (b == _lastUsedBrush)
        _lastUsedBrush = null;
    }
    else if (_fonts.Count > 0)
    {
      Font f = _fonts.First().Value;
      f.Dispose();
      _fonts.Remove(_fonts.First().Key);
      if (f == _lastUsedFont)
        _lastUsedFont = null;
    }
  }

  /// <summary>
  /// Cache size. When this value is changed, the cache is not cleared automatically.
  /// </summary>
  public static int MaxObjects
  {
    get { return _maxObjects; }
    // Negative values or values above MAX_GDI_OBJECTS fall back to MAX_GDI_OBJECTS.
    set
    {
      if (value < 0 || value > MAX_GDI_OBJECTS)
        _maxObjects = MAX_GDI_OBJECTS;
      else
        _maxObjects = value;
    }
  }

  /// <summary>
  /// Each Clear method disposes its entries, subtracts them from the shared count and drops its
  /// last-used shortcut.
  /// </summary>
  public static void ClearBrushes()
  {
    foreach (Brush b in _brushes.Values)
      b.Dispose();

    _count -= _brushes.Count;
    _brushes.Clear();
    _lastUsedBrush = null;
  }

  public static void ClearPens()
  {
    foreach (Pen p in _pens.Values)
      p.Dispose();

    _count -= _pens.Count;
    _pens.Clear();
    _lastUsedPen = null;
  }

  public static void ClearFonts()
  {
    foreach (Font f in _fonts.Values)
      f.Dispose();

    _count -= _fonts.Count;
    _fonts.Clear();
    _lastUsedFont = null;
  }

  /// <summary>
  /// Disposes everything and empties all three dictionaries; _count drops to zero with them.
  /// </summary>
  public static void Dispose()
  {
    ClearBrushes();
    ClearPens();
    ClearFonts();
  }
}
