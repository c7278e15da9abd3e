/*
 * Keeps keystrokes typed into a mod text field away from the game. It disables the game's chat
 * manager and its active decal managers, and raises the chat manager's static IsTyping flag
 * through accessors built by reflection. Engage and Release share two pieces of state: Paused
 * lists only the parts Engage switched off, and _raisedTyping is set only when Engage raised the
 * flag itself. Release undoes exactly those. The reflection lookups run once, in static
 * initialisers, and yield null on failure, so steps that need them are skipped instead of
 * throwing.
 */
#nullable disable
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace KingFishersIslandTools.Ui;

/// <summary>
/// Holds the game's typing flag high while a mod text field has focus, and releases
/// it cleanly when the focus moves on.
///
/// Engage disables the game's chat manager and every active decal manager, so no
/// letter typed into a mod field reaches their key bindings, and raises the game's
/// typing flag unless it is already up. Release switches back on exactly the parts
/// Engage disabled and lowers the flag only if this guard raised it.
/// </summary>
internal static class InputGuard
{
    /// Re-enables everything Engage paused and lowers the typing flag if this
    /// guard was the one that raised it.
    internal static void Release()
    {
        // Entries destroyed since Engage compare equal to null under Unity's object equality and
        // are skipped.
        for (int i = 0; i < Paused.Count; i++)
        {
            if (Paused[i] != null)
            {
                // Engage only pauses parts it saw enabled, so this restores them all.
                Paused[i].enabled = true;
            }
        }
        // Clearing the list means a second Release does not switch on parts the game may have
        // disabled since.
        Paused.Clear();
        if (_raisedTyping)
        {
            _raisedTyping = false;
            // The flag is lowered only while it is still up, so a flag already dropped elsewhere
            // is left alone.
            if (SetTyping != null && ChatManager.IsTyping)
            {
                SetTyping(false);
            }
        }
    }

    /// True while this guard is the one holding the flag. The game's own chat raises
    /// and lowers the same flag on its own terms, so reading the flag instead would
    /// count its raise as ours.
    internal static bool Raised => _raisedTyping;

    /// Set while this guard raised the flag. A raise that finds it already up
    /// leaves the release to whoever raised it.
    private static bool _raisedTyping;

    /// The game's chat manager instance, read straight from its static field;
    /// null when the field cannot be found.
    private static readonly AccessTools.FieldRef<ChatManager> ChatRef = StaticRef();

    /// The game's own IsTyping setter as a delegate; null when it cannot be found.
    private static readonly Action<bool> SetTyping = TypingSetter();

    /// The game parts Engage disabled, to be switched back on by Release.
    private static readonly List<UnityEngine.Behaviour> Paused = new(4);

    internal static void Engage()
    {
        try
        {
            if (ChatRef != null)
            {
                // ChatRef returns the current instance, which may be null; Pause ignores a null
                // part.
                Pause(ChatRef());
            }
            // Every active decal manager, not just one instance.
            foreach (DecalManager decal in UnityEngine.Object.FindObjectsByType<DecalManager>(
                FindObjectsInactive.Exclude))
            {
                Pause(decal);
            }
            // Raise the flag only if nobody else has, and remember that we did.
            if (SetTyping != null && !ChatManager.IsTyping)
            {
                SetTyping(true);
                _raisedTyping = true;
            }
        }
        catch (Exception ex)
        {
            // Anything paused before the exception stays in Paused, so Release still restores it.
            Core.IslandPlugin.Log.LogWarning($"Input guard: {ex.Message}");
        }
    }

    /// Disables a part only if it is enabled, and remembers it. An already-disabled
    /// part stays that way: re-enabling it would switch on something the game held back.
    private static void Pause(UnityEngine.Behaviour part)
    {
        if (part != null && part.enabled)
        {
            part.enabled = false;
            Paused.Add(part);
        }
    }

    private static AccessTools.FieldRef<ChatManager> StaticRef()
    {
        try
        {
            // StaticFieldRefAccess throws when Field finds nothing; the catch turns that into a
            // null ChatRef.
            return AccessTools.StaticFieldRefAccess<ChatManager>(AccessTools.Field(typeof(ChatManager), "_instance"));
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    private static Action<bool> TypingSetter()
    {
        try
        {
            // IsTyping is read statically elsewhere in this class, so its setter binds to an
            // Action<bool> with no target.
            return AccessTools.MethodDelegate<Action<bool>>(AccessTools.PropertySetter(typeof(ChatManager), "IsTyping"));
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Sets the flag directly, touching neither _raisedTyping nor Paused, so Release does not lower
    /// a flag raised this way.
    /// </summary>
    internal static void Flag(bool up) => SetTyping?.Invoke(up);
}
