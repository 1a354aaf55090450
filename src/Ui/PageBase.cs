/*
 * LiveData bundles the state a page reads, and PageBase is the control pages derive from: Update
 * hands that bundle to the page, and Shown is called when the page appears.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Airwave.Core;

namespace Airwave.Ui;

// Everything one page needs about the state, assembled once a second.
public sealed class LiveData
{
    public Snapshot Snap = new();
    public Settings Cfg = new();
    public Dictionary<string, KnownBss> Known = new();
    public long Now;
    public bool Running;

    public Link Link => Snap.Link;
    public bool Connected => Snap.Link.Connected;
    /// <summary>
    /// Home must be non-empty, so an empty home name never marks a network as mine, even one whose
    /// Ssid is also empty.
    /// </summary>
    public bool Mine(Bss b) => Snap.Home != "" && b.Ssid == Snap.Home;
}

public abstract class PageBase : UserControl
{
    public abstract string Title { get; }

    public virtual void Update(LiveData d) { }

    public virtual void Shown() { }
}
