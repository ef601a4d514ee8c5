using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using FftTrainer.Core;

namespace FftTrainer.App;

/// <summary>Resolves an identity binding to a portrait image. The catalog
/// comes from the game image read at startup, so new jobs are covered
/// without a rebuild; pack images shadow it because the resolver checks the
/// pack first. Any mapping doubt (unknown bit, missing directory, read
/// failure) ends in a null source, which the templates turn into the plain
/// identity-initial placeholder with a tooltip. Images are cached and frozen
/// per (identity, kind). Never renames or retags anything on disk.</summary>
public sealed class PortraitConverter : IValueConverter
{
    /// <summary>
    /// Loaded once per converter instance; each declared converter resource keeps its own catalog
    /// and cache.
    /// </summary>
    private readonly PortraitCatalog catalog = PortraitCatalog.Load(
        AppContext.BaseDirectory,
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    /// <summary>
    /// Null results are cached too, so a missing or unreadable image is never retried; a file added
    /// later shows only in a new converter instance.
    /// </summary>
    private readonly Dictionary<(PortraitIdentity, string), BitmapSource?> cache = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not PortraitIdentity identity)
        {
            return null;
        }
        // Every kind except "job" reads the face path; "thumbnail" also crops it below.
        var kind = parameter as string ?? "face";
        var key = (identity, kind);
        if (cache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        BitmapSource? source = null;
        var paths = catalog.Resolve(identity);
        var path = kind == "job" ? paths.JobIllustration : paths.Face;
        if (path != null)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad; // file closed at EndInit
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                BitmapSource shown = image;
                // Example: a 96x192 sheet gives a 96x96 thumbnail; an odd height rounds down,
                // dropping the middle row.
                if (kind == "thumbnail")
                {
                    // Top half of the roster sheet is the portrait; the
                    // bottom half is the name plate.
                    shown = new CroppedBitmap(image,
                        new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight / 2));
                }
                // Frozen so the single cached instance can be shared by every binding and used
                // from any thread.
                shown.Freeze();
                source = shown;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or NotSupportedException or ArgumentException or COMException)
            {
                // Corrupt or race-deleted image: placeholder.
            }
        }
        cache[key] = source;
        return source;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
