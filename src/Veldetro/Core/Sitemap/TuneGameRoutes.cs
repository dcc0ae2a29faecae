using System;
using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Experiments;
using Veldetro.Core.Grading.Exercises;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Composition;
using Veldetro.Core.Songs.Seeds;
using Veldetro.Core.Songs.Seeds.Stubs;

namespace Veldetro.Core.Sitemap
{
    /// <summary>Routes that require the Unity client (WebGL island), not native Eleventy HTML shells.</summary>
    public static class TuneGameRoutes
    {
        private static readonly string[] EagerPrefixes = { "jam/join" };
        private static readonly string[] EagerSubPathsOnly = { "exercises" };
        private static readonly string[] EagerExact = { "auth", "admin/synths", "admin/mascot", "start", "account/music" };
        private static readonly string[] ClientOnlyPrefixes = {
            "admin", "account/me",
            "account/instruments", "account/speakers"
        };
        private static readonly string[] ClientFormPrefixes = { "auth" };
        private const string ClientIslandOnlyChildren = "synthesizers";
        private static HashSet<string> _pianoSetIds;
        /// <summary>True when a native shell must not serve this route (Unity bundle owns it).</summary>
        public static bool IsGameRoute(string relativePath)
        {
            // Checked before Normalize, since Normalize drops the hash that carries the play
            // marker.
            if (IsPianoSetScoreLaunch(relativePath)) return true;
            string path = Normalize(relativePath);
            if (path == null) return false;
            // Lightweight exercise paths and piano set pickers stay on the native shell even when
            // a later rule would claim them.
            if (ExerciseDefinition.IsLightweightPath(path)) return false;
            if (IsPianoSetPicker(path)) return false;

            if (EagerExact.Contains(path)) return true;

            if (EagerPrefixes.Any(p => path == p || path.StartsWith(p + "/", StringComparison.Ordinal)))
                return true;

            // "exercises" itself is never a game route; only its children are, e.g.
            // "exercises/abc".
            return EagerSubPathsOnly.Any(p => path.StartsWith(p + "/", StringComparison.Ordinal));
        }

        /// <summary>Every sent exercise set id is a piano field, never an instrument picker.</summary>
        private static bool IsPianoSetPicker(string path)
        {
            if (!path.StartsWith("exercises/", StringComparison.Ordinal))
                return false;
            string id = path.Substring("exercises/".Length);
            // Only a single segment directly under exercises counts; deeper paths are not pickers.
            if (id.Length == 0 || id.IndexOf('/') >= 0) return false;
            return PianoSetIds.Contains(id);
        }

        /// <summary>True for a launching <c>play-</c> hash on a piano exercise set.</summary>
        private static bool IsPianoSetScoreLaunch(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return false;
            int hash = relativePath.IndexOf('#');
            if (hash < 0) return false;
            string fragment = relativePath.Substring(hash + 1);
            int query = fragment.IndexOf('?');
            // A query inside the fragment is ignored, so "play-x!?a=1" still counts as launching.
            if (query >= 0) fragment = fragment.Substring(0, query);
            if (!fragment.StartsWith("play-", StringComparison.Ordinal)) return false;
            if (!fragment.EndsWith("!", StringComparison.Ordinal)) return false;
            return IsPianoSetPicker(Normalize(relativePath) ?? string.Empty);
        }

        /// <summary>
        /// Built lazily once from seed data; songs with no exercise kind make up the piano set ids.
        /// </summary>
        private static HashSet<string> PianoSetIds => _pianoSetIds ??= new HashSet<string>(
            TuneLib.ExercisesSeed.All.SelectMany(e => e.Songs)
                .Where(s => s.ExerciseKind == ExerciseKind.None)
                .Select(s => s.Id),
            StringComparer.Ordinal);

        public static bool StartsClientAtLoad(string relativePath) =>
            StartsClientAtLoad(relativePath, null);

        /// <summary>
        /// True when the client must start at page load; the chord finder only does so
        /// with a readable composition return in the query.
        /// </summary>
        public static bool StartsClientAtLoad(string relativePath, string query)
        {
            if (IsGameRoute(relativePath)) return true;
            string path = Normalize(relativePath);
            if (path == null) return false;
            // Matches the prefix or its children only, so "administrator" does not match "admin".
            if (ClientOnlyPrefixes.Concat(ClientFormPrefixes).Any(p =>
                path == p || path.StartsWith(p + "/", StringComparison.Ordinal))) return true;
            // Browsers normalize `/synthesizers//eq` when navigating to this page, so the
            // loaded location can have an empty child segment even though the source
            // directory contains its real `eq` output. `IsGameRoute` intentionally keeps
            // the exact eager allowlist, so explicitly own just that direct child-gate form.
            if (path.StartsWith(ClientIslandOnlyChildren + "/",
                StringComparison.Ordinal)) return true;
            if (RouteExperiment.All.Any(r => path == Normalize(r.Route))) return true;
            // The chord finder starts the client only when the query holds a readable composition
            // return.
            return path == "tools/chord-finder" &&
                CompositionReturn.TryRead(query, out _, out _);
        }

        private static string Normalize(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return null;
            // Lowercased, so route matching is case-insensitive; example "/Jam/Join/?x" becomes
            // "jam/join".
            string p = relativePath.Trim().TrimStart('/').ToLowerInvariant();
            int q = p.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) p = p.Substring(0, q);
            return p.TrimEnd('/');
        }
    }
}
