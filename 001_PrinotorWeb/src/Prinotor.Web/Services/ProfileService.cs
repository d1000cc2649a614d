using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using System.Globalization;

namespace Prinotor.Web.Services;

/// <summary>Who's using Prinotor. Like Netflix: the owner is just another face, not a separate
/// login; anyone on the LAN can open their own profile (see below about remote access).</summary>
public sealed class ProfileService
{
	readonly Prinotor.Core.Catalog.CatalogDb _catalog;
	readonly SessionToken _session;
	readonly PrivateMode _privateMode;
	readonly ProfileLooks _looks;
	public const string CookieName = "prinotor.profile";
	static readonly TimeSpan Lockout = TimeSpan.FromMinutes(1);
	const int MaxTries = 5;
	readonly IDataProtector _protector;
	readonly object _gate = new();
	(long Version, IReadOnlyList<PrinotorProfile> All)? _profiles;
	/// <summary>One built filter per profile, AS OWNER. Rebuilt when the catalog tables it
	/// depends on change.</summary>
	readonly Dictionary<long, (long Version, ViewerFilter Filter)> _filters = new();
	int _failed;
	DateTime _lockedUntilUtc;

	public ProfileService(Prinotor.Core.Catalog.CatalogDb catalog, IDataProtectionProvider dp, SessionToken session, PrivateMode privateMode, ProfileLooks looks)
	{
		_catalog = catalog;
		_session = session;
		_privateMode = privateMode;
		_looks = looks;
		// Changing this purpose string makes every issued profile cookie unreadable, so everyone
		// has to pick again.
		_protector = dp.CreateProtector("Prinotor.Profile.v1");
	}

	/// <summary>Raised when profiles change, so the menu can redraw.</summary>
	public event Action? Changed;

	/// <summary>Gone in Private mode: no profile is listed. The menu stops drawing these.</summary>
	public bool Enabled => !_privateMode.IsOn;

	public IReadOnlyList<PrinotorProfile> Profiles
	{
		get
		{
			if (!Enabled) return Array.Empty<PrinotorProfile>();
			// Serve the cached list while the profiles table hasn't changed.
			var version = _catalog.TableVersion("profiles");
			// The version is read before the list. If the table changes during the read, the
			// cached version is already stale and the next call rereads.
			lock (_gate) if (_profiles is { Version: var v, All: var cached } && v == version) return cached;
			// Read as the owner, outside the gate: the SQLite read must not stall every
			// request's viewer check.
			using var owner = Prinotor.Core.Profiles.ViewerScope.AsOwner();
			var all = _catalog.GetProfiles();
			lock (_gate) _profiles = (version, all);
			return all;
		}
	}

	public bool HasProfiles => Profiles.Count > 0;
	public bool HasOwnerPin => _catalog.HasOwnerPin;

	// Renaming the owner only renames the WHO (the picker, the header, welcome); it can't give
	// the profile anyone else's rules.
	const string OwnerNameKey = "profiles.owner_name";

	/// <summary>What the owner's profile is called. "Owner" by default.</summary>
	public string OwnerName => _catalog.GetSetting(OwnerNameKey) is { Length: > 0 } name ? name : "Owner";

	public void SetOwnerName(string name)
	{
		ViewerScope.OwnerOnly("change the owner's name");
		name = (name ?? "").Trim();
		if (name.Length > CatalogDb.MaxProfileNameLength) name = name[..CatalogDb.MaxProfileNameLength];
		// An empty name or "Owner" is stored as null, so the default name applies. Longer names
		// are cut to the catalog's limit.
		_catalog.SetSetting(OwnerNameKey, name.Length == 0 || name == "Owner" ? null : name);
		Changed?.Invoke();
	}

	public Viewer Resolve(HttpContext? ctx)
	{
		var profile = ResolveProfile(ctx);
		// A guest device in View-only mode reads as a view-only profile. The service may not
		// exist; then the viewer stays as the profile says.
		if (ctx?.RequestServices?.GetService(typeof(HomeWifiService)) is HomeWifiService wifi && wifi.IsViewOnly(ctx))
			return profile with { ViewOnly = true };
		return profile;
	}

	Viewer ResolveProfile(HttpContext? ctx)
	{
		// Somebody must be picked only the moment there's a profile to pick, or when a remote
		// caller meets an owner PIN.
		var locked = ctx is not null && !HomeWifiGuard.IsLocal(ctx);
		// With no profiles, a remote caller still has to pick once the owner has a PIN. Local
		// callers and calls without a context are the owner.
		if (!HasProfiles && !(locked && HasOwnerPin)) return Viewer.Owner;
		var raw = ctx?.Request.Cookies[CookieName];
		if (string.IsNullOrEmpty(raw)) return Viewer.Nobody;
		string who;
		// A tampered cookie, or one protected under another purpose or key, fails here and reads
		// as Nobody, never as an error.
		try { who = _protector.Unprotect(raw); }
		catch (System.Security.Cryptography.CryptographicException) { return Viewer.Nobody; }
		// The owner cookie is bound to the current session token, so a cookie from another session
		// falls through and ends as Nobody.
		if (who == "owner:" + _session.Value) return Viewer.Owner;
		var parts = who.Split(':');
		if (parts is ["p", var id, ..] && long.TryParse(id, out var pid))
			if (Profiles.FirstOrDefault(p => p.Id == pid) is { } pr)
			{
				// A PIN profile's cookie must carry this session's token; a PIN-less one needs none.
				var trusted = parts is [_, _, var signed] && signed == _session.Value;
				if (pr.HasPin && !trusted) return Viewer.Nobody;
				return new Viewer(pr.Role, pr);
			}
		return Viewer.Nobody;
	}

	/// <summary>The filter scope for this viewer's queries. Owner sees everything; a restricted
	/// profile sees only its own rules. The view-only flag rides along: a guest's profile is
	/// still theirs, but nothing in it may write.</summary>
	public ViewerContext ContextOf(Viewer viewer)
	{
		var ctx = ProfileContextOf(viewer);
		// Nothing stays Nothing. An unrestricted (null) context becomes an owner-role context with
		// no filter, so the guest can read everything and write nothing.
		if (!viewer.ViewOnly || ctx == ViewerContext.Nothing) return ctx;
		return ctx is not null ? ctx with { ViewOnly = true } : new ViewerContext(0, ProfileRole.Owner, null, ViewOnly: true);
	}

	/// <summary>
	/// The profile is looked up again from the current list, so a deleted profile gets Nothing even
	/// if its Viewer still holds it.
	/// </summary>
	ViewerContext? ProfileContextOf(Viewer viewer) => viewer.Role switch
	{
		ProfileRole.Owner => null,
		_ when !HasProfiles && viewer.Role != ProfileRole.Nobody => null, // owner-only mode
		ProfileRole.Family or ProfileRole.Kids when viewer.Profile is { } profile
			&& Profiles.FirstOrDefault(x => x.Id == profile.Id) is { } owned
			=> new ViewerContext(owned.Id, owned.Role, FilterFor(owned)),
		_ => ViewerContext.Nothing
	};

	/// <summary>The filter for one profile, built as the owner.</summary>
	public ViewerFilter FilterFor(PrinotorProfile profile)
	{
		// Version = profiles + the tag and root tables the filter is built from.
		var version = _catalog.TableVersion("profiles", "media_tags", "tags", "roots");
		lock (_gate)
			if (_filters.TryGetValue(profile.Id, out var cached) && cached.Version == version)
				return cached.Filter;
		// The blocked-tag rule needs every item's tags; it's only read when the profile
		// blocks any tag.
		using (ViewerScope.AsOwner())
		{
			var blocked = profile.Rules.Tags.ToHashSet(StringComparer.OrdinalIgnoreCase);
			// Tag names match case-insensitively. With no blocked tags, the full media-tag table
			// is never read.
			var blockedItems = blocked.Count == 0 ? new List<long>()
				: _catalog.GetAllMediaTags().Where(kv => kv.Value.Any(blocked.Contains)).Select(kv => kv.Key).ToList();
			var filter = new ViewerFilter(profile.Rules.Roots,
				profile.Rules.Folders.Select(f => (f.RootId, f.Folder)), blockedItems);
			lock (_gate) _filters[profile.Id] = (version, filter);
			return filter;
		}
	}

	/// <summary>Unlocks a profile and returns its cookie value. Rate-limited: 4-8 digits alone
	/// is small enough to brute force.</summary>
	public (string? Cookie, bool PinLess, string? Error) Pick(string profile, string? pin)
	{
		if (profile == "owner")
		{
			// The owner PIN goes through the same shared throttle as profile PINs.
			if (HasOwnerPin && CheckPin(() => _catalog.CheckOwnerPin(pin)) is { } bad) return (null, false, bad);
			// A correct PIN records its length.
			if (HasOwnerPin) RememberLength("owner", pin);
			return (_protector.Protect("owner:" + _session.Value), false, null);
		}

		// A stale id (profiles deleted in another session) shows the error, not the picker.
		var id = long.TryParse(profile, out var pid);
		if (id && Profiles.FirstOrDefault(a => a.Id == pid) is { } p)
		{
			// A PIN-less cookie carries no session token, so it stays valid across sessions while
			// the profile has no PIN.
			if (!p.HasPin) return (_protector.Protect($"p:{p.Id}"), true, null);
			if (CheckPin(() => _catalog.CheckProfilePin(p.Id, pin)) is { } bad) return (null, false, bad);
			RememberLength(profile, pin);
			return (_protector.Protect($"p:{p.Id}:{_session.Value}"), false, null);
		}
		return (null, false, "That profile doesn't exist any more.");
	}

	/// <summary>The length of this profile's PIN, or null while unknown.</summary>
	public int? PinLength(string profile)
		=> int.TryParse(_catalog.GetSetting(PinLengthKey(profile)), out var n) && n is >= 4 and <= 8 ? n : null;

	static string PinLengthKey(string profile) => "profiles.pin_len." + profile;

	/// <summary>Records the PIN's length: exactly 4-8 characters earn a mark, anything else
	/// clears it. Write-if-changed, so an unchanged PIN doesn't touch the settings.</summary>
	void RememberLength(string profile, string? pin)
	{
		// Example: "12345" stores 5. A null PIN, or one of 3 or 9 characters, clears the stored
		// length.
		int? exact = pin is { Length: >= 4 and <= 8 } ? pin.Length : null;
		if (PinLength(profile) != exact)
			using (ViewerScope.AsOwner())
				_catalog.SetSetting(PinLengthKey(profile), exact?.ToString(CultureInfo.InvariantCulture));
	}

	/// <summary>Counts failures; past MaxTries the whole sign-in side locks for a minute.</summary>
	string? CheckPin(Func<bool> check)
	{
		lock (_gate)
		{
			// Failures are counted before the check runs, so parallel guesses each take a slot and
			// together never exceed MaxTries. The lockout is one shared counter for every profile
			// and the owner.
			if (DateTime.UtcNow < _lockedUntilUtc || _failed >= MaxTries)
				return "Too many wrong PINs. Wait a minute and try again.";
			_failed++;
		}
		// A correct PIN gives back only the slot this call took, so earlier failures still count.
		// The guard covers a parallel failure that already reset the counter to 0.
		if (check()) { lock (_gate) if (_failed > 0) _failed--; return null; }
		lock (_gate)
			if (_failed >= MaxTries) { _failed = 0; _lockedUntilUtc = DateTime.UtcNow + Lockout; }
		return "That PIN isn't right.";
	}

	// --- owner-only editing: each change is re-checked server-side, whoever clicked ---

	public void SetOwnerPin(string pin)
	{
		ViewerScope.OwnerOnly("change the owner PIN");
		_catalog.SetOwnerPin(pin);
		RememberLength("owner", pin);
		Changed?.Invoke();
	}

	public long Add(string name, ProfileRole role, ProfileRules rules)
	{
		ViewerScope.OwnerOnly("add profiles");
		// Without an owner PIN, any profile could pick "owner" with no proof.
		if (!HasOwnerPin)
			throw new ArgumentException("Set your owner PIN first, so other profiles can't open the owner's side.");
		var id = _catalog.AddProfile(name, role, rules);
		Changed?.Invoke();
		return id;
	}

	public void Update(long id, string name, ProfileRole role, ProfileRules rules)
	{
		ViewerScope.OwnerOnly("change profiles");
		_catalog.UpdateProfile(id, name, role, rules);
		Changed?.Invoke();
	}

	public void SetPin(long id, string? pin)
	{
		ViewerScope.OwnerOnly("change profiles");
		_catalog.SetProfilePin(id, pin);
		RememberLength(id.ToString(CultureInfo.InvariantCulture), pin);
		Changed?.Invoke();
	}

	/// <summary>A Family profile changes its OWN PIN from Settings. The current one proves
	/// presence; typing it is throttled like the pick itself, since a PIN may be as short as
	/// four digits.</summary>
	public void SetMyPin(string? currentPin, string? newPin)
	{
		var me = ViewerScope.Current;
		if (me is not { Role: ProfileRole.Family })
			throw new InvalidOperationException("Only a Family profile can change its own PIN here.");
		var profile = Profiles.FirstOrDefault(p => p.Id == me.ProfileId)
			?? throw new InvalidOperationException("This profile doesn't exist any more.");
		// No PIN to give up → no current PIN to check.
		if (profile.HasPin && CheckPin(() => _catalog.CheckProfilePin(profile.Id, currentPin)) is { } bad)
			throw new ArgumentException(bad);
		// A null new PIN removes the PIN.
		if (newPin is not null && !CatalogDb.IsValidPin(newPin)) throw new ArgumentException("Use 4 to 8 digits.");
		using (ViewerScope.AsOwner()) _catalog.SetProfilePin(profile.Id, newPin);
		RememberLength(profile.Id.ToString(CultureInfo.InvariantCulture), newPin);
		Changed?.Invoke();
	}

	public void Delete(long id)
	{
		ViewerScope.OwnerOnly("delete profiles");
		_catalog.DeleteProfile(id);
		_looks.Forget(id);
		// Drops the stored PIN length so it doesn't linger under the deleted id.
		RememberLength(id.ToString(CultureInfo.InvariantCulture), null);
		Changed?.Invoke();
	}
}

public sealed class ProfileSession
{
	readonly ProfileService _profiles;

	public ProfileSession(ProfileService profiles, Microsoft.AspNetCore.Http.IHttpContextAccessor http)
	{
		_profiles = profiles;
		Viewer = profiles.Resolve(http.HttpContext);
		// Any non-local request counts as the phone surface.
		IsPhone = http.HttpContext is { } viewer && !HomeWifiGuard.IsLocal(viewer);
		if (IsPhone && http.HttpContext?.RequestServices.GetService(typeof(HomeWifiService)) is HomeWifiService wifi)
		{
			DeviceId = wifi.DeviceOf(http.HttpContext);
			ModeAvailable = DeviceId is { } id && wifi.ViewOnlyAvailable;
			ModeLocked = DeviceId is { } d && wifi.IsLocked(d);
		}
	}

	public Viewer Viewer { get; }
	public bool IsOwner => Viewer.Role == ProfileRole.Owner;
	public bool IsFamily => Viewer.Role == ProfileRole.Family;
	public bool IsKids => Viewer.Role == ProfileRole.Kids;
	public bool NeedsPick => Viewer.Role == ProfileRole.Nobody;
	/// <summary>
	/// A viewer with no profile who isn't the owner shows the literal "Owner", not the renamed
	/// owner name.
	/// </summary>
	public string Name => Viewer.Profile?.Name ?? (IsOwner ? _profiles.OwnerName : "Owner");
	public long Id => Viewer.Profile?.Id ?? 0;
	public bool HasProfiles => _profiles.HasProfiles;
	public bool IsPhone { get; }
	/// <summary>The phone's device, null off the phone surface. Not proof of anything by itself.</summary>
	public long? DeviceId { get; }
	/// <summary>This device gets the View-only switch: it's a known device and the owner allows
	/// the mode at all.</summary>
	public bool ModeAvailable { get; }
	/// <summary>This device is View-only locked: the mode switch stays put.</summary>
	public bool ModeLocked { get; }
	/// <summary>This session is read-only.</summary>
	public bool ViewOnly => Viewer.ViewOnly;
	/// <summary>This session may change things: neither Kids nor View-only.</summary>
	public bool CanChange => !IsKids && !ViewOnly;

	/// <summary>Binds this viewer's scope to the current synchronization context, if there is one.</summary>
	public void BindHere()
	{
		var sync = System.Threading.SynchronizationContext.Current;
		// With no synchronization context, nothing is bound and the scope stays as it was.
		if (sync is not null)
			ViewerScope.Bind(sync, () => _profiles.ContextOf(Viewer));
	}

	/// <summary>This session may open this page at all: its role allows it, and a View-only
	/// session is held to the pages that don't write.</summary>
	public bool MayOpen(string path) => MayOpen(Viewer.Role, path) && (!ViewOnly || MayOpenViewOnly(path));

	/// <summary>Pages a View-only session still reaches: everything except the ones listed.</summary>
	public static bool MayOpenViewOnly(string path)
	{
		// Example: "/Settings/x?y" gives "settings", and "/" gives "", the home page.
		var page = path.Trim('/').Split('/', '?', '#')[0].ToLowerInvariant();
		return page is not ("settings" or "profiles" or "organize" or "recently-deleted" or "libraries"
			or "home-wifi" or "downloads" or "backup" or "hidden" or "tools" or "private" or "welcome"
			or "duplicates" or "import-phone");
	}

	/// <summary>The page rules, as data: the owner opens everything, Kids only the listed
	/// pages, Family everything but the listed admin pages.</summary>
	public static bool MayOpen(ProfileRole role, string path)
	{
		var page = path.Trim('/').Split('/', '?', '#')[0].ToLowerInvariant();
		// Kids get an allow-list that includes the home page. Family gets a deny-list, and Nobody
		// opens nothing.
		return role is ProfileRole.Owner || (role is ProfileRole.Kids
			? page is "movies" or "music" or "playlists" or "watch-later" or "history" or "library" or ""
			: role is ProfileRole.Family && page is not ("settings" or "profiles" or "recently-deleted" or "libraries"
				or "home-wifi" or "backup" or "hidden" or "tools" or "private"));
	}
}
