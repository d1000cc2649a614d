using Prinotor.Web.Services;

namespace Prinotor.Premium.Ideas;

// Adaptador: iguala o contrato de Services.IAlbumIdeas al shape concreto que ya
// tiene AlbumIdeasService. AlbumIdea -> AlbumIdeaName es proyección trivial Key/Name.
public sealed class AlbumIdeasHook : IAlbumIdeas
{
    private AlbumIdeasService service;

    public AlbumIdeasHook(AlbumIdeasService ideas)
    {
        service = ideas;
    }

    public event Action? Changed
    {
        // Handlers attach straight to the service's event, so removing through this hook or the
        // service detaches the same delegate.
        add => service.Changed += value;
        remove => service.Changed -= value;
    }

    public IReadOnlyList<AlbumIdeaName> All()
    {
        // Each call builds a fresh list, so callers get a snapshot unaffected by later refreshes.
        return service.All().Select(i => new AlbumIdeaName(i.Key, i.Name)).ToList();
    }

    public IReadOnlyList<AlbumIdeaName> ForViewer()
    {
        return service.ForViewer().Select(i => new AlbumIdeaName(i.Key, i.Name)).ToList();
    }

    public int Refresh()
    {
        // Only the count of the refreshed list is passed on.
        return service.Refresh().Count;
    }
}
