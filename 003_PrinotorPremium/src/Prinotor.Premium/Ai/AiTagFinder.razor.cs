/*
 * A Blazor modal, built by hand in BuildRenderTree, that asks the AI for media matching typed
 * words and then tags the ticked results in one call. Opening the modal resets its state in
 * OnParametersSetAsync and runs a search straight away when Start was given. FindAsync fetches the
 * scored matches and keeps only the photos and videos the personal-media catalog knows. It also
 * notes which items already carry the tag name, then Repick ticks every match at or above Cutoff.
 * The slider only moves Cutoff and re-ticks; Apply writes the tag and reports back through
 * OnClose, which Close calls with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prinotor.Core.Ai;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Premium.Ask;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Premium.Ai;

/// <summary>
/// Find photos and videos by typing what's in them ("Find with AI"), then tag the whole group in one go.
/// It works over the AI that's already been built for the Similar-photos visual search and the
/// description search - so nothing here is a detection list, any object works.
/// </summary>
public class AiTagFinder : ComponentBase
{
	/// <summary>Whether the finder is open.</summary>
	[Parameter] public bool Visible { get; set; }

	/// <summary>
	/// What to search for, so the finder can be opened already filled in. Null means a plain
	/// "Find with AI" button was used: the box starts empty and the tag name follows the search.
	/// </summary>
	[Parameter] public string? Start { get; set; }

	/// <summary>Closed - possibly after tagging (the message says how many got the tag).</summary>
	[Parameter] public EventCallback<string?> OnClose { get; set; }

	/// <summary>
	/// Services used by the render and by FindAsync and Apply; Blazor fills them before the first
	/// render.
	/// </summary>
	[Inject] private RootRegistry Roots { get; set; } = null!;
	[Inject] private CatalogDb Catalog { get; set; } = null!;
	[Inject] private TagService Tags { get; set; } = null!;
	[Inject] private CloudAiService Cloud { get; set; } = null!;
	[Inject] private AiService Ai { get; set; } = null!;

	/// <summary>
	/// True while FindAsync runs; it disables Find and changes its label to "Looking…".
	/// </summary>
	private bool _busy;
	/// <summary>
	/// Visibility at the previous parameter set, so OnParametersSetAsync can tell a fresh open from
	/// a later update while already open.
	/// </summary>
	private bool _wasVisible;
	/// <summary>
	/// Asks OnAfterRenderAsync to focus the search box once after an open.
	/// </summary>
	private bool _focus;
	private string _query = "";
	private string _tag = "";
	/// <summary>
	/// The tag name FindAsync last copied from the search; while the tag box still holds it, the
	/// next search replaces it.
	/// </summary>
	private string _autoTag = "";
	private string? _error;

	/// <summary>What came back from the search, best first, whatever the slider says - so moving it
	/// recounts without re-running the AI. (file, score).</summary>
	private List<(MediaFile File, float Score)>? _matches;

	/// <summary>The ones ticked, by item.</summary>
	private readonly HashSet<long> _picked = new();

	/// <summary>The items that already carry the name, so the bar can say "12 already tagged".</summary>
	private HashSet<long> _alreadyTagged = new();

	/// <summary>How "sure" the slider is, 0 (more results) to 100 (only the clearest).</summary>
	private int _sure = 50;

	/// <summary>
	/// Captured from the search input during render and used only for focusing.
	/// </summary>
	private ElementReference _queryBox;

	/// <summary>
	/// The slider shifts the tick threshold up to 0.03 either side of Ai.MatchLevel: if MatchLevel
	/// were 0.25, _sure 0 gives 0.22, 50 gives 0.25 and 100 gives 0.28.
	/// </summary>
	private float Cutoff => Ai.MatchLevel - 0.03f + _sure / 100f * 0.06f;
	/// <summary>
	/// Tiles show down to 0.02 below Cutoff, so near misses appear unticked (cutoff 0.25 shows 0.23
	/// and up), capped at the first 400 in _matches order.
	/// </summary>
	private IEnumerable<(MediaFile File, float Score)> Shown =>
		(_matches ?? new List<(MediaFile File, float Score)>()).Where(m => m.Score >= Cutoff - 0.02f).Take(400);

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// A closed finder renders nothing, so its markup and event handlers leave the page.
		if (!Visible)
			return;

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "modal-backdrop");
		// A click on the dimmed backdrop closes; the inner div stops propagation so clicks inside
		// the dialog don't reach this handler.
		builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "modal ai-finder");
		builder.AddEventStopPropagationAttribute(5, "onclick", true);
		// Escape is caught on the dialog itself, so it works wherever focus sits inside it.
		builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));

		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "class", "modal-head");
		builder.OpenElement(9, "span");
		builder.AddAttribute(10, "class", "ai-finder-badge");
		builder.OpenComponent<Icon>(11);
		builder.AddComponentParameter(12, "Name", "sparkles");
		builder.AddComponentParameter(13, "Size", 16);
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(14, "\n                ");
		builder.AddMarkupContent(15, "<div><strong>Find with AI</strong>\n                    <div class=\"muted small\">Describe what to look for. The AI checks every analysed photo and video, then you choose which to tag.</div></div>\n                <span class=\"spacer\"></span>\n                ");
		builder.OpenElement(16, "button");
		builder.AddAttribute(17, "class", "icon-btn");
		builder.AddAttribute(18, "title", "Close (Esc)");
		builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
		builder.OpenComponent<Icon>(20);
		builder.AddComponentParameter(21, "Name", "x");
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseElement();

		// The form needs either the current local model or at least one cloud description; with
		// neither, only the set-up callout shows.
		if (!Ai.IsInstalledCurrent && Cloud.Descriptions().Count == 0)
		{
			builder.OpenElement(22, "div");
			builder.AddAttribute(23, "class", "callout warn");
			builder.OpenComponent<Icon>(24);
			builder.AddComponentParameter(25, "Name", "alert");
			builder.AddComponentParameter(26, "Size", 14);
			builder.CloseComponent();
			builder.AddContent(27, " ");
			builder.AddMarkupContent(28, "<span>The AI model isn't set up yet. Go to <a href=\"settings/ai\">Settings › AI models</a>, download it and press Analyse, then come back.</span>");
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(29, "form");
			builder.AddAttribute(30, "class", "ai-finder-form");
			// Submitting the form (Find, or Enter in either box) runs FindAsync; preventDefault
			// stops the browser's own form submit.
			builder.AddAttribute(31, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, FindAsync));
			builder.AddEventPreventDefaultAttribute(32, "onsubmit", true);
			builder.OpenElement(33, "label");
			builder.AddMarkupContent(34, "Look for\n                        ");
			builder.OpenElement(35, "input");
			builder.AddAttribute(36, "placeholder", "e.g. red car, birthday cake, dog on a beach");
			builder.AddAttribute(37, "value", BindConverter.FormatValue(_query));
			// Binding on oninput updates _query per keystroke, so the Find button's disabled state
			// follows the box as it is typed in.
			builder.AddAttribute(38, "oninput", EventCallback.Factory.CreateBinder(this, value => _query = value, _query));
			builder.SetUpdatesAttributeName("value");
			builder.AddElementReferenceCapture(39, reference => _queryBox = reference);
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(40, "\n                    ");
			builder.OpenElement(41, "label");
			builder.AddMarkupContent(42, "Tag them as\n                        ");
			builder.OpenElement(43, "input");
			// Points at the datalist below, which suggests the person's existing tag names without
			// limiting the input to them.
			builder.AddAttribute(44, "list", "prinotor-ai-tags");
			builder.AddAttribute(45, "maxlength", 40);
			builder.AddAttribute(46, "placeholder", "tag name");
			builder.AddAttribute(47, "value", BindConverter.FormatValue(_tag));
			builder.AddAttribute(48, "oninput", EventCallback.Factory.CreateBinder(this, value => _tag = value, _tag));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(49, "\n                    ");
			builder.OpenElement(50, "datalist");
			builder.AddAttribute(51, "id", "prinotor-ai-tags");
			foreach (UserTag userTag in Tags.Mine())
			{
				builder.OpenElement(52, "option");
				builder.AddAttribute(53, "value", userTag.Name);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.AddMarkupContent(54, "\n                    ");
			builder.OpenElement(55, "button");
			builder.AddAttribute(56, "class", "btn primary");
			builder.AddAttribute(57, "type", "submit");
			builder.AddAttribute(58, "disabled", _busy || string.IsNullOrWhiteSpace(_query));
			builder.OpenComponent<Icon>(59);
			builder.AddComponentParameter(60, "Name", "sparkles");
			builder.AddComponentParameter(61, "Size", 14);
			builder.CloseComponent();
			builder.AddContent(62, " ");
			builder.AddContent(63, _busy ? "Looking…" : "Find");
			builder.CloseElement();
			builder.CloseElement();

			// The results bar and grid appear only after a search has run; an empty list still
			// shows the bar and the no-match message.
			if (_matches != null)
			{
				builder.OpenElement(64, "div");
				builder.AddAttribute(65, "class", "ai-finder-bar");
				builder.OpenElement(66, "label");
				builder.AddAttribute(67, "class", "ai-sure");
				builder.AddAttribute(68, "title", "Move right to see only the clearest matches");
				builder.AddMarkupContent(69, "<span class=\"muted small\">More results</span>\n                            ");
				builder.OpenElement(70, "input");
				builder.AddAttribute(71, "type", "range");
				builder.AddAttribute(72, "min", "0");
				builder.AddAttribute(73, "max", "100");
				builder.AddAttribute(74, "step", "1");
				builder.AddAttribute(75, "value", _sure);
				// Every slider move calls OnSure, which re-ticks from scratch and discards manual
				// ticks and unticks.
				builder.AddAttribute(76, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSure));
				builder.CloseElement();
				builder.AddMarkupContent(77, "\n                            ");
				builder.AddMarkupContent(78, "<span class=\"muted small\">More certain</span>");
				builder.CloseElement();
				builder.AddMarkupContent(79, "\n                        ");
				builder.OpenElement(80, "span");
				builder.AddAttribute(81, "class", "muted small");
				// Counts the visible tiles (at most 400); the ticked count beside it comes from
				// Repick over all matches, so it can be higher.
				builder.AddContent(82, Shown.Count());
				builder.AddMarkupContent(83, " shown · ");
				builder.AddContent(84, _picked.Count);
				builder.AddContent(85, " ticked");
				builder.AddContent(86, _alreadyTagged.Count > 0 ? $" · {_alreadyTagged.Count} already tagged" : "");
				builder.CloseElement();
				builder.AddMarkupContent(87, "\n                        <span class=\"spacer\"></span>\n                        ");
				builder.OpenElement(88, "button");
				builder.AddAttribute(89, "class", "link-btn small");
				// Adds to the current ticks rather than replacing them, and skips items that
				// already carry the tag.
				builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TickAll));
				builder.AddContent(91, "Tick all");
				builder.CloseElement();
				builder.AddMarkupContent(92, "\n                        ");
				builder.OpenElement(93, "button");
				builder.AddAttribute(94, "class", "link-btn small");
				builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _picked.Clear()));
				builder.AddContent(96, "Untick all");
				builder.CloseElement();
				builder.CloseElement();

				if (!Shown.Any())
					builder.AddMarkupContent(97, "<div class=\"empty\">No clear matches. Try other words (in English works best), or move the slider left.</div>");

				builder.OpenElement(98, "div");
				builder.AddAttribute(99, "class", "ai-finder-grid");
				foreach (var (file, score) in Shown)
				{
					var on = _picked.Contains(file.Id);
					var already = _alreadyTagged.Contains(file.Id);
					builder.OpenElement(100, "button");
					builder.AddAttribute(101, "class", "ai-tile " + (on ? "on" : "") + " " + (already ? "already" : ""));
					builder.AddAttribute(102, "title", file.FileName + " · match " + Percent(score));
					builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(file.Id)));
					// Keys tiles by media id so a slider move that changes the list reuses the
					// right tiles instead of reordering DOM nodes by position.
					builder.SetKey(file.Id);
					builder.OpenElement(104, "img");
					builder.AddAttribute(105, "loading", "lazy");
					// The modified time in the query string gives a changed file a new thumbnail
					// URL.
					builder.AddAttribute(106, "src", $"/media/{file.Id}/thumb?v={file.ModifiedUtc.Ticks}");
					builder.AddAttribute(107, "alt");
					// A thumbnail that fails to load is removed, leaving the tile with its tick
					// and badges.
					builder.AddAttribute(108, "onerror", "this.remove()");
					builder.CloseElement();
					builder.AddMarkupContent(109, "\n                                ");
					builder.OpenElement(110, "span");
					builder.AddAttribute(111, "class", "ai-tick");
					if (on)
					{
						builder.OpenComponent<Icon>(112);
						builder.AddComponentParameter(113, "Name", "check");
						builder.AddComponentParameter(114, "Size", 14);
						builder.CloseComponent();
					}
					builder.CloseElement();
					if (already)
						builder.AddMarkupContent(115, "<span class=\"ai-already\">already tagged</span>");
					if (file.Kind == MediaKind.Video)
					{
						builder.OpenElement(116, "span");
						builder.AddAttribute(117, "class", "video-badge");
						builder.OpenComponent<Icon>(118);
						builder.AddComponentParameter(119, "Name", "play");
						builder.AddComponentParameter(120, "Size", 11);
						builder.CloseComponent();
						builder.CloseElement();
					}
					builder.CloseElement();
				}
				builder.CloseElement();
			}

			if (_error != null)
			{
				builder.OpenElement(121, "p");
				builder.AddAttribute(122, "class", "error");
				builder.AddContent(123, _error);
				builder.CloseElement();
			}

			builder.OpenElement(124, "div");
			builder.AddAttribute(125, "class", "modal-foot");
			builder.AddMarkupContent(126, "<span class=\"muted small\">Runs on this PC. Nothing is uploaded.</span>\n                    <span class=\"spacer\"></span>\n                    ");
			builder.OpenElement(127, "button");
			builder.AddAttribute(128, "class", "btn ghost");
			builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
			builder.AddContent(130, "Cancel");
			builder.CloseElement();
			builder.AddMarkupContent(131, "\n                    ");
			builder.OpenElement(132, "button");
			builder.AddAttribute(133, "class", "btn primary");
			// Tagging needs at least one tick and a non-blank name.
			builder.AddAttribute(134, "disabled", _picked.Count == 0 || string.IsNullOrWhiteSpace(_tag));
			builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
			builder.OpenComponent<Icon>(136);
			builder.AddComponentParameter(137, "Name", "tag");
			builder.AddComponentParameter(138, "Size", 14);
			builder.CloseComponent();
			builder.AddContent(139, " Tag ");
			builder.AddContent(140, _picked.Count);
			builder.AddMarkupContent(141, " as “");
			// Shows the trimmed text; the stored name comes from TagRules.Clean in Apply and may
			// differ.
			builder.AddContent(142, _tag.Trim());
			builder.AddMarkupContent(143, "”\n                    ");
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// Runs on every parameter update, but only the closed-to-open change resets anything.
	/// </summary>
	protected override async Task OnParametersSetAsync()
	{
		// A fresh open starts over: the search and tag boxes take what came with it, the slider goes
		// back to the middle. When a search DID come with it, run it; otherwise it waits for Find.
		if (Visible && !_wasVisible)
		{
			// A given Start fills both the search and the tag box; null leaves both empty.
			_query = _tag = Start ?? "";
			// With Start given, the tag box never matches _autoTag, so FindAsync keeps that name
			// unless the box is cleared.
			_autoTag = Start == null ? "" : "\u0001"; // a name that came with the opening counts as the person's own
			_matches = null;
			_picked.Clear();
			_error = null;
			_sure = 50;
			_focus = true;
			// A prefilled search runs at once; otherwise the modal waits for Find.
			if (_query.Length > 0)
				await FindAsync();
		}
		_wasVisible = Visible;
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// _focus is cleared before awaiting, so focus is set once per open and not on every later
		// render.
		if (!(_focus && Visible)) return;
		_focus = false;
		// Focus failures are ignored; the warning branch renders no search box at all.
		try { await _queryBox.FocusAsync(); } catch { }
	}

	private async Task FindAsync()
	{
		// A blank query does nothing, keeping the last results and ticks.
		if (string.IsNullOrWhiteSpace(_query))
			return;
		// The tag follows the search until the person types their own name.
		if (string.IsNullOrWhiteSpace(_tag) || _tag.Trim() == _autoTag)
		{
			_tag = _query.Trim();
			_autoTag = _tag;
		}

		_busy = true;
		_error = null;
		// Renders the busy state before the AI call so the button shows "Looking…" while waiting.
		StateHasChanged();
		try
		{
			// Copies the query so the background work uses the text as it was when Find ran.
			var query = _query;
			var ids = await ViewerScope.Run(() =>
			{
				var matches = Ai.FindMatches(query);
				// Only present personal-media photos and videos, keyed by id for the join below.
				var files = Catalog.QueryMedia(new CatalogDb.MediaQuery { Library = LibraryKind.PersonalMedia, IncludeMissing = false })
					.Where(f => f.Kind is MediaKind.Photo or MediaKind.Video)
					.ToDictionary(f => f.Id);
				// Ids of every item whose tags already include the trimmed name, read from
				// Tags.All().
				var names = Tags.All().Where(kv => kv.Value.Has(_tag.Trim())).Select(kv => kv.Key).ToHashSet();
				return (matches, files, names);
			});

			// Drops matches missing from the catalog lookup and keeps the order FindMatches
			// returned.
			_matches = ids.matches.Where(m => ids.files.ContainsKey(m.MediaId)).Select(m => (ids.files[m.MediaId], m.Score)).ToList();
			_alreadyTagged = ids.names;
			// A new search re-ticks from nothing, so ticks from an earlier search never carry
			// over.
			Repick();
		}
		catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException)
		{
			_error = "The AI couldn't run: " + ex.Message;
		}
		finally
		{
			// Clears busy on success and failure alike, so Find is usable again.
			_busy = false;
		}
	}

	/// <summary>Ticks the confident ones and unticks the rest - for a fresh search and for a move of the slider.</summary>
	private void Repick()
	{
		// Ticks every match at or above Cutoff that doesn't already carry the tag, including ones
		// past the 400-tile cap: with cutoff 0.25, 0.27 is ticked, while 0.24 shows but stays
		// unticked.
		_picked.Clear();
		foreach (var (file, score) in _matches ?? new List<(MediaFile, float)>())
			if (score >= Cutoff && !_alreadyTagged.Contains(file.Id)) _picked.Add(file.Id);
	}

	private void OnSure(ChangeEventArgs e)
	{
		// A value that doesn't parse keeps the old level but still re-ticks.
		if (int.TryParse(e.Value?.ToString(), out var v)) _sure = v;
		Repick();
	}

	private void TickAll()
	{
		foreach (var (file, _) in Shown)
			if (!_alreadyTagged.Contains(file.Id)) _picked.Add(file.Id);
	}

	private void Toggle(long id)
	{
		// HashSet.Add returns false when the id is already ticked, and that case unticks it.
		if (!_picked.Add(id)) _picked.Remove(id);
	}

	private static string Percent(float score) =>
		Math.Clamp((int)Math.Round(score * 1000), 0, 999).ToString(); // "0.12" reads as a typo; "120" reads as a match

	private async Task Apply()
	{
		try
		{
			// TagRules.Clean can reject the name with ArgumentException; the message then shows
			// and the dialog stays open.
			var tag = TagRules.Clean(_tag);
			// Tags every ticked id, including already-tagged ones ticked by hand.
			Tags.AddToMany(_picked, tag);
			// The count in the message is the number of ticked ids.
			await OnClose.InvokeAsync($"Tagged {_picked.Count} photo(s) and video(s) “{tag}”");
		}
		catch (ArgumentException ex)
		{
			_error = ex.Message;
		}
	}

	/// <summary>
	/// A null message tells the parent nothing was tagged.
	/// </summary>
	private Task Close() => OnClose.InvokeAsync(null);
	/// <summary>
	/// Any key other than Escape is ignored.
	/// </summary>
	private async Task OnKey(KeyboardEventArgs e) { if (e.Key == "Escape") await Close(); }
}
