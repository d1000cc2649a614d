using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>One library page: its files as a list or thumbnails, with filters and bulk actions.</summary>
public partial class LibraryList : RootAwarePage
{
}
