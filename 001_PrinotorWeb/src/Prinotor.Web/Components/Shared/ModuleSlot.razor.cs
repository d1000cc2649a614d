/*
 * Renders each component type that the injected slot registry returns for Name, one
 * DynamicComponent per type, all given the same Parameters dictionary. When the registry returns
 * no types, ChildContent is rendered instead as fallback.
 */
using Prinotor.Web.Modules;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;

namespace Prinotor.Web.Components.Shared;

public class ModuleSlot : ComponentBase
{
    [Inject]
    private ModuleSlots Slots { get; set; } = default!;

    [Parameter]
    [EditorRequired]
    public string Name { get; set; } = "";

    [Parameter]
    public IDictionary<string, object>? Parameters { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Fallback appears only for an empty slot, so it never shows beside module components.
        if (Slots.Get(Name).Count == 0 && ChildContent != null)
        {
            __builder.AddContent(0, ChildContent);
        }
        foreach (var componentType in Slots.Get(Name))
        {
            __builder.OpenComponent<DynamicComponent>(1);
            __builder.AddComponentParameter(2, "Type", componentType);
            // Every module receives this one dictionary, so its keys must suit each component in
            // the slot.
            __builder.AddComponentParameter(3, "Parameters", Parameters);
            __builder.CloseComponent();
        }
    }
}
