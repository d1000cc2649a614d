/*
 * Adds to the LibraryList component a private enum naming four list sort orders.
 */
using Prinotor.Core.Model;
using Prinotor.Web.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;

namespace Prinotor.Web.Components.Shared;

public partial class LibraryList : RootAwarePage
{
    private enum ListSort
    {
        /// <summary>
        /// Name is zero, so an unset ListSort field holds Name.
        /// </summary>
        Name = 0,
        Added = 1,
        Newest = 2,
        Largest = 3,
    }
}
