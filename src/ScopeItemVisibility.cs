/*
 * Hides the held scope item's meshes while the player aims. It restores them when aiming stops,
 * the item changes or any check fails. Tick runs each frame from LateUpdate and sets
 * forceRenderingOff on the item's mesh and skinned mesh renderers, and Reset puts back each
 * renderer's saved value.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ScopedBlowguns;

internal sealed class ScopeItemVisibility : System.IDisposable
{
    private readonly List<Renderer> _renderers = new();
    private readonly Dictionary<Renderer, bool> _savedStates = new();
    private Item? _hiddenItem;

    public void Tick()
    {
        var controller = Plugin.ActiveController;
        if (controller is null || !controller.CanAim || !controller.WantsAim)
        {
            Reset();
            return;
        }

        var item = controller.HeldScopeItem;
        var character = Character.localCharacter;
        if (item == null || character == null || character.data == null || !character.data.fullyConscious ||
            character.data.currentItem != item || item.holderCharacter != character ||
            item.itemState != ItemState.Held || !item.gameObject.activeInHierarchy)
        {
            Reset();
            return;
        }

        if (_hiddenItem != item)
        {
            Reset();
            _hiddenItem = item;
        }

        _renderers.Clear();
        item.GetComponentsInChildren(true, _renderers);
        foreach (var renderer in _renderers)
        {
            // Renderers whose nearest Item parent is a different item are skipped.
            if (renderer == null || renderer is not (MeshRenderer or SkinnedMeshRenderer) || renderer.GetComponentInParent<Item>() != item)
                continue;

            // Only the first value seen is saved, so later frames cannot replace the original with
            // the forced value.
            if (!_savedStates.ContainsKey(renderer))
                _savedStates.Add(renderer, renderer.forceRenderingOff);
            if (!renderer.forceRenderingOff)
                renderer.forceRenderingOff = true;
        }
    }

    public void Reset()
    {
        foreach (var pair in _savedStates)
        {
            var renderer = pair.Key;
            if (renderer != null)
                renderer.forceRenderingOff = pair.Value;
        }

        _savedStates.Clear();
        _renderers.Clear();
        _hiddenItem = null;
    }

    public void Dispose() => Reset();
}
