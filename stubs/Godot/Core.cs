// Stands in for the Godot 4 engine, which no registry serves: the object model, the scene tree and its frame
// loop, resources, tweens and timers, with only what the scripts and the starts call. No renderer.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

public class ExportAttribute : Attribute
{
	public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}

public class SignalAttribute : Attribute { }

public enum PropertyHint { None, File }

public enum Error { Ok, FileNotFound }

public class GodotObject
{
	readonly Dictionary<string, List<Action>> awaiting = new();

	// A field or property by its C# name, private ones too, or by a Godot name such as "modulate".
	MemberInfo Member(string name)
	{
		static string Plain(string s) => s.Replace("_", "").ToLowerInvariant();
		var members = new List<MemberInfo>();
		for (var type = GetType(); type != null; type = type.BaseType)
			members.AddRange(type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
				.Where(m => m is FieldInfo || m is PropertyInfo p && p.GetIndexParameters().Length == 0));
		return members.FirstOrDefault(m => m.Name == name) ?? members.FirstOrDefault(m => Plain(m.Name) == Plain(name))
			?? throw new ArgumentException(GetType().Name + " has no member " + name);
	}

	/// <summary>
	/// In this stub an unknown name throws ArgumentException, unlike Godot, where Get returns null
	/// and Set ignores the name.
	/// </summary>
	public object Get(string property) => Member(property) switch
	{
		FieldInfo field => field.GetValue(this),
		var member => ((PropertyInfo)member).GetValue(this)
	};

	public void Set(string property, object value)
	{
		var member = Member(property);
		var type = member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;
		if (type.IsPrimitive) value = Convert.ChangeType(value, type);
		if (member is FieldInfo field) field.SetValue(this, value);
		else ((PropertyInfo)member).SetValue(this, value);
	}

	// Resumes what awaits this signal through ToSignal; no other handlers are connected by name.
	public Error EmitSignal(string signal, params object[] args)
	{
		if (awaiting.Remove(signal, out var resumes))
			foreach (var resume in resumes) resume();
		return Error.Ok;
	}

	public SignalAwaiter ToSignal(GodotObject source, string signal) => new(source, signal);

	internal void Await(string signal, Action resume) => (awaiting.TryGetValue(signal, out var list) ? list : awaiting[signal] = new()).Add(resume);
}

public class SignalAwaiter : INotifyCompletion
{
	readonly GodotObject source;
	readonly string signal;

	internal SignalAwaiter(GodotObject source, string signal) => (this.source, this.signal) = (source, signal);

	public SignalAwaiter GetAwaiter() => this;
	public bool IsCompleted => false;
	public void OnCompleted(Action continuation) => source.Await(signal, continuation);
	public void GetResult() { }
}

public partial class Node : GodotObject
{
	public enum ProcessModeEnum { Inherit, Pausable, Always }

	List<Node> children = new();
	Node parent;
	SceneTree tree;
	bool ready;

	public Node() => Name = GetType().Name;

	public string Name { get; set; }
	public string SceneFilePath { get; set; } = "";
	public ProcessModeEnum ProcessMode { get; set; }

	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }
	public virtual void _PhysicsProcess(double delta) { }

	// A name taken by a sibling gets a number, as Godot makes readable names.
	public void AddChild(Node node)
	{
		var name = node.Name;
		// This stub always gives a taken name a readable number, unlike Godot's AddChild, which by
		// default gives it an @-marked name.
		for (int i = 2; children.Any(c => c.Name == node.Name); i++) node.Name = name + i;
		node.parent = this;
		children.Add(node);
		if (tree == null) return;
		node.Enter(tree);
		node.Ready();
	}

	public void RemoveChild(Node node)
	{
		children.Remove(node);
		node.parent = null;
		node.Enter(null);
	}

	internal void Enter(SceneTree sceneTree)
	{
		tree = sceneTree;
		foreach (var child in children) child.Enter(sceneTree);
	}

	// Children are ready before their parent, and each node once.
	void Ready()
	{
		foreach (var child in children.ToArray()) child.Ready();
		if (ready) return;
		ready = true;
		_Ready();
	}

	internal void Collect(List<Node> nodes)
	{
		nodes.Add(this);
		foreach (var child in children) child.Collect(nodes);
	}

	public Node GetNode(string path)
	{
		Node node = this;
		foreach (var part in path.Split('/'))
			node = part == "." ? node : part == ".." ? node?.parent : node?.children.FirstOrDefault(c => c.Name == part);
		return node;
	}

	public override string ToString() => Name + ":<" + GetType().Name + ">";

	public T GetNode<T>(string path) where T : class => GetNode(path) as T;
	public Node GetParent() => parent;
	public T GetParent<T>() where T : class => parent as T;
	public List<Node> GetChildren() => new(children);
	public SceneTree GetTree() => tree;
	public bool IsInsideTree() => tree != null;
	public Viewport GetViewport() => tree?.Root;
	public Tween CreateTween() => tree.Add(new Tween(this));
	/// <summary>
	/// In this stub it only detaches the node at the end of the frame, and does nothing for a node
	/// outside the tree; Godot deletes the object.
	/// </summary>
	public void QueueFree() => tree?.Free(this);

	// Paused, only nodes whose ProcessMode is Always, by themselves or from a parent, go on.
	internal bool CanProcess() => tree != null && (!tree.Paused || Mode() == ProcessModeEnum.Always);
	ProcessModeEnum Mode() => ProcessMode == ProcessModeEnum.Inherit && parent != null ? parent.Mode() : ProcessMode;

	public Node Duplicate()
	{
		var copy = (Node)MemberwiseClone();
		(copy.children, copy.parent, copy.tree, copy.ready) = (new(), null, null, false);
		foreach (var child in children) copy.AddChild(child.Duplicate());
		return copy;
	}
}

public partial class SceneTree : GodotObject
{
	public class SignalName
	{
		public const string ProcessFrame = "process_frame";
	}

	internal const float Delta = 1f / 60;
	readonly List<SceneTreeTimer> timers = new();
	readonly List<Tween> tweens = new();
	readonly List<Node> freed = new();
	PackedScene nextScene;

	public SceneTree() => Root.Enter(this);

	public Window Root { get; } = new();
	public Node CurrentScene { get; set; }
	public bool Paused { get; set; }
	// Set by Quit; the text host stops there.
	public int? ExitCode { get; private set; }

	public void Quit(int exitCode = 0) => ExitCode = exitCode;

	public Error ChangeSceneToFile(string path)
	{
		nextScene = ResourceLoader.Load(path) as PackedScene;
		return nextScene == null ? Error.FileNotFound : Error.Ok;
	}

	public Error ReloadCurrentScene() => ChangeSceneToFile(CurrentScene.SceneFilePath);

	public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true)
	{
		var timer = new SceneTreeTimer { TimeLeft = timeSec, processAlways = processAlways };
		timers.Add(timer);
		return timer;
	}

	internal Tween Add(Tween tween)
	{
		tweens.Add(tween);
		return tween;
	}

	internal void Free(Node node) => freed.Add(node);

	internal List<Node> Nodes()
	{
		var nodes = new List<Node>();
		Root.Collect(nodes);
		return nodes;
	}

	// One frame of 1/60 s: physics, area checks, then process, timers and tweens; freed nodes and a scene change
	// take effect at its end.
	public void Step()
	{
		Input.Frame++;
		foreach (var node in Nodes()) if (node.CanProcess()) node._PhysicsProcess(Delta);
		var nodes = Nodes();
		// Only CharacterBody2D nodes count as bodies for BodyEntered in this stub, whereas Godot's
		// areas also detect static and rigid bodies.
		foreach (var area in nodes.OfType<Area2D>()) if (area.CanProcess()) area.CheckBodies(nodes.OfType<CharacterBody2D>());
		EmitSignal(SignalName.ProcessFrame);
		foreach (var node in Nodes()) if (node.CanProcess()) node._Process(Delta);
		foreach (var timer in timers.ToArray())
			if ((!Paused || timer.processAlways) && (timer.TimeLeft -= Delta) <= 0)
			{
				timers.Remove(timer);
				timer.Fire();
			}
		foreach (var tween in tweens.ToArray()) if (!tween.Step(Delta)) tweens.Remove(tween);
		foreach (var node in freed) node.GetParent()?.RemoveChild(node);
		freed.Clear();
		if (nextScene == null) return;
		var scene = nextScene;
		nextScene = null;
		if (CurrentScene != null) Root.RemoveChild(CurrentScene);
		Root.AddChild(CurrentScene = scene.Instantiate());
	}
}

public class SceneTreeTimer : GodotObject
{
	internal bool processAlways;
	public double TimeLeft { get; set; }
	public event Action Timeout;
	internal void Fire() => Timeout?.Invoke();
}

public partial class Timer : Node
{
	public double WaitTime { get; set; } = 1;
	public bool OneShot { get; set; }
	public double TimeLeft { get; private set; }

	public void Start(double timeSec = -1) => TimeLeft = timeSec > 0 ? WaitTime = timeSec : WaitTime;

	public override void _Process(double delta)
	{
		// No timeout signal is emitted, unlike Godot's Timer; TimeLeft only runs down, to 0 for a
		// one-shot timer or back to WaitTime otherwise.
		if (TimeLeft > 0 && (TimeLeft -= delta) <= 0) TimeLeft = OneShot ? 0 : WaitTime;
	}
}

public partial class Viewport : Node
{
	Vector2 size = new(1152, 648);
	public event Action SizeChanged;

	public Vector2 Size
	{
		get => size;
		set { size = value; SizeChanged?.Invoke(); }
	}

	public Rect2 GetVisibleRect() => new(Vector2.Zero, Size);
}

public partial class Window : Viewport { }

public partial class Resource : GodotObject
{
	public string ResourcePath { get; private set; } = "";

	public override string ToString() => GetType().Name + "(" + ResourcePath + ")";

	// Caches the resource under path, as if it had been loaded from there.
	public void TakeOverPath(string path) => ResourceLoader.Cache[ResourcePath = path] = this;
}

public static class ResourceLoader
{
	public enum CacheMode { Reuse }

	internal static readonly Dictionary<string, Resource> Cache = new();

	/// <summary>
	/// Only resources stored by TakeOverPath are found; any other path gives null, where Godot
	/// would load the file.
	/// </summary>
	public static Resource Load(string path) => Cache.GetValueOrDefault(path);

	public static Error LoadThreadedRequest(string path, string typeHint = "", bool useSubThreads = false, CacheMode cacheMode = CacheMode.Reuse)
		=> Cache.ContainsKey(path) ? Error.Ok : Error.FileNotFound;
}

public partial class PackedScene : Resource
{
	readonly Func<Node> build;

	// build makes the scene's nodes, as a .tscn file would describe them.
	public PackedScene(Func<Node> build) => this.build = build;

	public Node Instantiate()
	{
		var node = build();
		node.SceneFilePath = ResourcePath;
		return node;
	}

	public T Instantiate<T>() where T : class => Instantiate() as T;

	// For the starts, as a .tscn would: adds a T named name under parent, and fills owner's exported member of that name.
	public static T Add<T>(Node parent, string name, GodotObject owner = null) where T : Node, new()
	{
		var node = new T { Name = name };
		parent.AddChild(node);
		owner?.Set(name, node);
		return node;
	}
}

public partial class Texture2D : Resource { }

public partial class Material : Resource { }

public partial class ShaderMaterial : Material
{
	readonly Dictionary<string, object> parameters = new();
	public void SetShaderParameter(string param, object value) => parameters[param] = value;
}

public readonly struct Callable
{
	internal readonly Action Action;
	Callable(Action action) => Action = action;
	public static Callable From(Action action) => new(action);
}

public partial class Tween : GodotObject
{
	public enum TransitionType { Linear, Sine }
	public enum EaseType { In, Out }

	class Tweener
	{
		public GodotObject Target;
		public string Property;
		public object From, To;
		public double Duration;
		public Action Call;
	}

	readonly Node node;
	readonly List<List<Tweener>> steps = new();
	bool parallel, killed;
	int loops = 1, step = -1;
	double elapsed;

	internal Tween(Node node) => this.node = node;

	public Tween SetLoops(int loops = 0)
	{
		this.loops = loops;
		return this;
	}

	// Steps stay linear.
	public Tween SetTrans(TransitionType trans) => this;
	public Tween SetEase(EaseType ease) => this;

	public Tween Parallel()
	{
		parallel = true;
		return this;
	}

	public void Kill() => killed = true;

	public void TweenProperty(GodotObject @object, string property, object finalVal, double duration)
		=> Append(new Tweener { Target = @object, Property = property, To = finalVal, Duration = duration });

	public void TweenCallback(Callable callback) => Append(new Tweener { Call = callback.Action });

	void Append(Tweener tweener)
	{
		if (!parallel || steps.Count == 0) steps.Add(new());
		steps[^1].Add(tweener);
		parallel = false;
	}

	// Advances by delta while its node can process; false once it is finished or killed, or its node is gone.
	internal bool Step(double delta)
	{
		if (killed || !node.IsInsideTree()) return false;
		if (!node.CanProcess()) return true;
		if (step < 0) Begin(0);
		elapsed += delta;
		foreach (var t in steps[step])
			if (t.Call == null) t.Target.Set(t.Property, Lerp(t.From, t.To, Math.Min(elapsed / t.Duration, 1)));
		if (elapsed < steps[step].Max(t => t.Duration)) return !killed;
		if (step + 1 < steps.Count) Begin(step + 1);
		else if (loops == 0 || --loops > 0) Begin(0);
		else return false;
		return !killed;
	}

	// Starts a step: its callbacks run, and its properties start from their values now.
	void Begin(int index)
	{
		(step, elapsed) = (index, 0);
		foreach (var t in steps[index])
			if (t.Call != null) t.Call();
			else t.From = t.Target.Get(t.Property);
	}

	static object Lerp(object from, object to, double weight) => from is Color color ? color.Lerp((Color)to, (float)weight)
		: Convert.ToDouble(from) + (Convert.ToDouble(to) - Convert.ToDouble(from)) * weight;
}
