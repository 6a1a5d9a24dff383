// The engine's stand-in (see stubs/README.md): the scene tree and its main loop, one frame per
// Frame(delta) call from the runner: physics, process, tweens, deferred calls, drawing, frees;
// input pushed between frames goes to the focused window's nodes.
using System.Collections.Concurrent;

namespace Godot;

public partial class SceneTree : GodotObject
{
    public delegate void NodeAddedEventHandler(Node @node);

    public partial class SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    private static readonly ConcurrentQueue<Action> Deferred = new();
    private static readonly List<Node> Frees = new();

    private readonly List<Node> _nodes = new();
    private readonly List<Window> _popups = new();
    private bool _quitting;
    private bool _finished;

    public SceneTree()
    {
        Root = new Window { Name = "root" };
        Root.EnterTreeAsRoot(this);
    }

    public Window Root { get; private set; }

    public Node CurrentScene { get; set; }

    public event SceneTree.NodeAddedEventHandler NodeAdded;

    /// <summary>The code given to Quit.</summary>
    internal int ExitCode { get; private set; }

    /// <summary>Set by Viewport.SetInputAsHandled while an event is delivered.</summary>
    internal bool InputHandled { get; set; }

    /// <summary>The control that has the keyboard focus (GrabFocus).</summary>
    internal Control? FocusOwner { get; set; }

    public void Quit(int @exitCode = 0)
    {
        _quitting = true;
        ExitCode = @exitCode;
    }

    /// <summary>Replaces the current scene with the one at path, at the end of the frame.</summary>
    public Error ChangeSceneToFile(string @path)
    {
        if (GD.Load<PackedScene>(@path) is not PackedScene scene) return (Error)19; // ERR_CANT_OPEN
        Defer(() =>
        {
            if (CurrentScene is Node old && IsInstanceValid(old))
            {
                old.GetParent()?.RemoveChild(old);
                old.Free();
            }
            Node next = scene.Instantiate();
            Root.AddChild(next);
            CurrentScene = next;
        });
        return Error.Ok;
    }

    // ----- the main loop -------------------------------------------------------------------

    /// <summary>
    /// Runs one frame: a physics step, then ProcessFrame and _Process, tweens, deferred calls,
    /// resizes and _Draw, then the queued frees. False once Quit has been called (the tree is then
    /// finished: every node has left it and been freed).
    /// </summary>
    internal bool Frame(double delta)
    {
        if (_quitting) { Finish(); return false; }

        Engine.InPhysicsFrame = true;
        foreach (Node node in Snapshot())
            if (node.GetTree() == this && node.PhysicsProcessing)
                try { node._PhysicsProcess(delta); } catch (Exception error) { Report(error); }
        Engine.InPhysicsFrame = false;
        Engine.PhysicsFrames++;
        FlushDeferred();

        RaiseSignal(SignalName.ProcessFrame);
        foreach (Node node in Snapshot())
            if (node.GetTree() == this)
                try { node._Process(delta); } catch (Exception error) { Report(error); }
        Tween.StepAll(delta);
        FlushDeferred();

        foreach (Node node in Snapshot())
            if (node is Control control && control.GetTree() == this)
                try { control.CheckResized(); } catch (Exception error) { Report(error); }
        foreach (Node node in Snapshot())
            if (node is CanvasItem item && item.GetTree() == this)
                try { item.DrawIfQueued(); } catch (Exception error) { Report(error); }
        if (RenderingServer.Singleton is GodotObject server) server.RaiseSignal(RenderingServer.SignalName.FramePostDraw);
        RenderingServer.FrameDrawn();

        FlushFrees();
        Engine.ProcessFrames++;
        if (!_quitting) return true;
        Finish();
        return false;
    }

    /// <summary>Ends the tree as the engine does on quitting: every node leaves it, then all are freed.</summary>
    internal void Finish()
    {
        if (_finished) return;
        _finished = true;
        FlushFrees();
        Root.ExitTreeAsRoot();
        Root.Free();
    }

    /// <summary>Queues a call for the end of the current frame; any thread may queue.</summary>
    internal static void Defer(Action action) => Deferred.Enqueue(action);

    internal static void QueueFree(Node node)
    {
        lock (Frees) if (!Frees.Contains(node)) Frees.Add(node);
    }

    private void FlushDeferred()
    {
        // Calls deferred while these run wait for the next flush.
        for (int count = Deferred.Count; count > 0 && Deferred.TryDequeue(out Action? action); count--)
            Guard(action);
    }

    private static void FlushFrees()
    {
        Node[] nodes;
        lock (Frees) { nodes = [.. Frees]; Frees.Clear(); }
        foreach (Node node in nodes)
            if (IsInstanceValid(node)) Guard(node.Free);
    }

    private List<Node> Snapshot()
    {
        _nodes.Clear();
        Root.CollectBranch(_nodes);
        return [.. _nodes];
    }

    /// <summary>Like the engine, an exception in the game's code is reported and the frame goes on.</summary>
    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception error) { Report(error); }
    }

    private static void Report(Exception error) => GD.PushError(error.ToString());

    internal void NodeEntered(Node node)
    {
        if (node is Window window && window != Root && window.Visible) WindowShown(window);
        Guard(() => NodeAdded?.Invoke(node));
    }

    internal void NodeExited(Node node)
    {
        if (node == FocusOwner) FocusOwner = null;
        if (node == CurrentScene) CurrentScene = null;
        if (node is Window window) _popups.Remove(window);
    }

    // ----- windows and input ---------------------------------------------------------------

    /// <summary>A shown window takes the focus from the windows shown before it.</summary>
    internal void WindowShown(Window window)
    {
        _popups.Remove(window);
        _popups.Add(window);
    }

    internal void WindowHidden(Window window) => _popups.Remove(window);

    private Window FocusedWindow()
    {
        for (int i = _popups.Count - 1; i >= 0; i--)
            if (IsInstanceValid(_popups[i]) && _popups[i].GetTree() == this && _popups[i].Visible) return _popups[i];
        return Root;
    }

    /// <summary>
    /// Delivers one event as the engine does: the action state first, then _Input, the focused
    /// button (ui_accept presses it), then _UnhandledInput, each over the focused window's nodes
    /// from the last to the first, stopping once a node calls SetInputAsHandled. An unhandled
    /// ui_cancel closes a focused dialog.
    /// </summary>
    internal void PushInput(InputEvent e)
    {
        Input.Parse(e);
        InputHandled = false;
        Window window = FocusedWindow();
        var nodes = new List<Node>();
        CollectInputNodes(window, nodes);
        nodes.Reverse();
        foreach (Node node in nodes)
        {
            if (node.GetTree() == this) Guard(() => node._Input(e));
            if (InputHandled) return;
        }
        if (FocusOwner is BaseButton button && IsInstanceValid(button) && window.IsAncestorOf(button)
            && button.IsDrawn() && !button.Disabled && e.IsActionPressed("ui_accept"))
        {
            Guard(button.Press);
            return;
        }
        foreach (Node node in nodes)
        {
            if (node.GetTree() == this) Guard(() => node._UnhandledInput(e));
            if (InputHandled) return;
        }
        if (window is AcceptDialog dialog && e.IsActionPressed("ui_cancel")) Guard(dialog.Cancel);
    }

    /// <summary>The window's nodes, leaving out other windows and sub-viewports, which take their own input.</summary>
    private static void CollectInputNodes(Node node, List<Node> into)
    {
        into.Add(node);
        foreach (Node child in node.NormalChildren.Concat(node.InternalChildren).ToList())
            if (child is not (Window or SubViewport)) CollectInputNodes(child, into);
    }
}
