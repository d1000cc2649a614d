/*
 * Exposes files embedded in this assembly under the "premium/" resource prefix, reads them into
 * byte arrays and serves the .js ones over HTTP. Names and Version are computed once, when the
 * class first loads. Version hashes every asset, so script URLs change whenever any asset's
 * content does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.JSInterop;

namespace Prinotor.Premium
{
    /// <summary>Embedded premium assets; the .js ones are served at /premium/{name}.</summary>
    public static class PremiumAssets
    {
        private static readonly Assembly Self = typeof(PremiumAssets).Assembly;

        /// <summary>
        /// Strips the prefix, so "premium/cast.js" becomes "cast.js". Ordinal sorting keeps the
        /// order, and with it Version, stable from run to run.
        /// </summary>
        public static IReadOnlyList<string> Names { get; } = Self.GetManifestResourceNames()
            .Where(n => n.StartsWith("premium/", StringComparison.Ordinal))
            .Select(n => n["premium/".Length..])
            .Order(StringComparer.Ordinal)
            .ToList();

        /// <summary>
        /// Returns null when no resource has that name; otherwise copies the whole stream into
        /// memory.
        /// </summary>
        public static byte[]? Read(string name)
        {
            using var s = Self.GetManifestResourceStream("premium/" + name);
            if (s is null) return null;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// The first 12 lowercase hex characters of a SHA-256 over all asset bytes, joined in Names
        /// order.
        /// </summary>
        public static string Version { get; } = Convert.ToHexString(
            SHA256.HashData(Names.SelectMany(n => Read(n) ?? []).ToArray()))[..12].ToLowerInvariant();

        /// <summary>Maps the asset endpoint; anything but an embedded .js file gets a 404.</summary>
        public static void MapPremiumAssets(this WebApplication app)
        {
            app.MapGet("/premium/{name}", (string name, HttpContext ctx) =>
            {
                if (!name.EndsWith(".js", StringComparison.OrdinalIgnoreCase)) return Results.NotFound();
                var bytes = Read(name);
                if (bytes is null) return Results.NotFound();
                // The one-year immutable cache relies on page links carrying ?v=Version, which
                // changes whenever the content does.
                ctx.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
                return Results.Bytes(bytes, "text/javascript; charset=utf-8");
            });
        }
    }
}
