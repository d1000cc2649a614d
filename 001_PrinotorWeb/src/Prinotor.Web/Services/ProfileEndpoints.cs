using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>Profile-switch endpoints + the middleware that puts the caller's Viewer in the
/// ambient scope (so every per-request service resolves to the right profile).</summary>
public static class ProfileEndpoints
{
	/// <summary>Resolves the active profile from the cookie and scopes it around the whole
	/// downstream pipeline (Razor pages, Blazor circuits, API handlers alike).</summary>
	public static IApplicationBuilder UseProfiles(this IApplicationBuilder app)
		=> app.Use(async (ctx, next) =>
		{
			ProfileService profiles = ctx.RequestServices.GetRequiredService<ProfileService>();
			Viewer viewer = profiles.Resolve(ctx);
			using ViewerScope.Scope _ = ViewerScope.Use(() => profiles.ContextOf(viewer));
			// The scope is disposed only after the awaited pipeline finishes, so the viewer stays
			// ambient for every downstream handler of this request.
			await next();
		});

	/// <summary>Pickers: POST /profile/pick {profile,pin} sets the cookie (one year for the
	/// persistent profiles, session for the others); POST /profile/leave clears it.</summary>
	public static void MapProfileEndpoints(this IEndpointRouteBuilder app)
	{
		// The server is stateless about PINs — the picker sends what the user typed
		// and we either bind the cookie (PIN ok / none needed) or refuse loudly
		app.MapPost("/profile/pick", (PickRequest req, ProfileService profiles, HttpContext ctx) =>
		{
			(string? profile, bool persistent, string why) = profiles.Pick(req.Profile, req.Pin);
			// A null profile means refused: no cookie is written and the reason goes back with a
			// 403.
			if (profile is null) return Results.Json(new { error = why }, statusCode: 403);
			ctx.Response.Cookies.Append("prinotor.profile", profile, new CookieOptions
			{
				Expires = persistent ? DateTimeOffset.UtcNow.AddYears(1) : null,
				HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/",
				// Essential: it only points at a profile; it is a claim, never isolation
				IsEssential = true,
			});
			return Results.Ok();
		});
		app.MapPost("/profile/leave", (HttpContext ctx) =>
		{
			// Delete must carry the same Path as the Append above, or the browser keeps the
			// cookie.
			ctx.Response.Cookies.Delete("prinotor.profile", new CookieOptions { Path = "/" });
			return Results.Ok();
		});
	}

	public sealed record PickRequest(string? Profile, string? Pin);
}
