using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Fonts;

namespace OfflineAnalyzer.App.Services
{
    /// <summary>
    /// <para>Maps a WPF-style font family like <c>Segoe UI</c> onto the file that actually backs it on
    /// this machine, so PDF text can embed the real glyphs.</para>
    ///
    /// <para>The system font folder is enumerated (<c>.ttf</c> and <c>.otf</c> files), and a face table
    /// is built keyed on the family names each file actually declares. Lookups fall back across the
    /// bold/italic axes, then to any face of the family, then to the first font found.</para>
    /// </summary>
    public sealed class PdfFontResolver : IFontResolver
    {
        private sealed class Face
        {
            public double Weight;   // Normal 400, Medium 500, SemiBold 600, Bold 700.
            public string Path = "";
        }

        private readonly object _gate = new();
        // (familyName, isBold, isItalic) -> face. Built lazily on first EnsureBuilt.
        private readonly Dictionary<(string family, bool isBold, bool isItalic), Face> _byKey = new();
        // familyName -> face, for the bold/italic-agnostic fallback.
        private readonly Dictionary<string, Face> _byFamily = new();
        private Face? _fallback;
        private bool _built;

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            EnsureBuilt();
            var norm = Norm(familyName);
            Face? face;
            lock (_gate)
            {
                if (_byKey.TryGetValue((norm, isBold, isItalic), out face)) return new FontResolverInfo(face.Path);
                // Drop whichever axes our catalogue has no perfect match for, best axis first.
                if (_byKey.TryGetValue((norm, isBold, false), out face)) return new FontResolverInfo(face.Path);
                // Drops bold but keeps italic, so a missing Bold Italic resolves to Italic before
                // Regular.
                if (_byKey.TryGetValue((norm, false, isItalic), out face)) return new FontResolverInfo(face.Path);
                if (_byKey.TryGetValue((norm, false, false), out face)) return new FontResolverInfo(face.Path);
                if (_byFamily.TryGetValue(norm, out face)) return new FontResolverInfo(face.Path);
            }
            // Read outside the lock; it is written only once, inside EnsureBuilt.
            face = _fallback;
            return face == null ? null : new FontResolverInfo(face.Path);
        }

        public byte[]? GetFont(string faceName)
        {
            // faceName is the file path handed out by ResolveTypeface, so it is read straight from
            // disk; a missing or unreadable file gives null.
            try { return File.Exists(faceName) ? File.ReadAllBytes(faceName) : null; }
            catch { return null; }
        }

        private void EnsureBuilt()
        {
            lock (_gate)
            {
                if (_built) return;
                // Set before the scan so a failed enumeration is not retried; after that the
                // catalogue stays empty and lookups return null.
                _built = true;

                string fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                IEnumerable<string> files;
                try { files = Directory.EnumerateFiles(fontsDir, "*.ttf").Concat(Directory.EnumerateFiles(fontsDir, "*.otf")); }
                catch { return; }

                foreach (var file in files)
                {
                    try
                    {
                        var gt = new GlyphTypeface(new Uri(file));
                        var family = PickFamily(gt);
                        if (string.IsNullOrEmpty(family)) continue;

                        double weight = WeightOf(gt.Weight);
                        // Faces at 600 and above count as bold, so a SemiBold file can fill the
                        // bold key when no true Bold exists.
                        bool isBold = weight >= 600;
                        bool isItalic = gt.Style == FontStyles.Italic || gt.Style == FontStyles.Oblique;
                        var face = new Face { Path = file, Weight = weight };
                        var key = (Norm(family), isBold, isItalic);

                        // The face whose weight is closest to 400 (regular) or 700 (bold) wins the key.
                        if (!_byKey.TryGetValue(key, out var existing) || Math.Abs(weight - (isBold ? 700 : 400)) < Math.Abs(existing.Weight - (isBold ? 700 : 400)))
                            _byKey[key] = face;

                        // The family-only fallback keeps the face closest to regular weight.
                        var famKey = Norm(family);
                        // Same closeness rule as the keyed table, measured from 400 only, so a
                        // Regular beats a Bold for the family-only lookup.
                        if (!_byFamily.TryGetValue(famKey, out var familyFace) || Math.Abs(weight - 400) < Math.Abs(familyFace.Weight - 400))
                            _byFamily[famKey] = face;

                        // The first font read that has a family name becomes the last-resort
                        // fallback, so the result depends on enumeration order.
                        _fallback ??= face;
                    }
                    catch { /* unreadable or non-font file — just leave it out of the catalogue */ }
                }
            }
        }

        private static string? PickFamily(GlyphTypeface gt)
        {
            if (gt.FamilyNames.Count == 0) return null;
            // Prefer English, then the invariant culture, then whatever the file declares first.
            foreach (var ci in new[] { new CultureInfo("en-US"), new CultureInfo("en"), CultureInfo.InvariantCulture })
                if (gt.FamilyNames.TryGetValue(ci, out var name)) return name;
            // Takes the first declared name in the dictionary's enumeration order when neither
            // English nor invariant is present.
            foreach (var name in gt.FamilyNames.Values) return name;
            return null;
        }

        private static double WeightOf(FontWeight w)
        {
            if (w == FontWeights.Thin) return 100;
            if (w == FontWeights.ExtraLight) return 200;
            if (w == FontWeights.Light) return 300;
            if (w == FontWeights.Normal) return 400;
            if (w == FontWeights.Medium) return 500;
            if (w == FontWeights.SemiBold) return 600;
            if (w == FontWeights.Bold) return 700;
            if (w == FontWeights.ExtraBold) return 800;
            if (w == FontWeights.Black) return 900;
            if (w == FontWeights.ExtraBlack) return 950;
            // Unlisted weights count as regular, so they are never treated as bold.
            return 400;
        }

        /// <summary>
        /// Keys are trimmed and lower-cased so " Segoe UI" and "segoe ui" hit the same entry.
        /// </summary>
        private static string Norm(string s) => s.Trim().ToLowerInvariant();
    }
}
