// Stands in for the Godot 4 engine's servers and singletons (input, audio buses, navigation, GD), with only what the
// scripts and the starts call; actions are pressed by the text host.
using System.Globalization;

namespace Godot;

public static class GD
{
	internal static Random Rng = new();

	public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
	public static uint Randi() => (uint)Rng.NextInt64(1L << 32);
	public static int RandRange(int from, int to) => Rng.Next(from, to + 1);
	public static double RandRange(double from, double to) => from + Rng.NextDouble() * (to - from);
	public static void Seed(ulong seed) => Rng = new Random((int)seed);
}

public static class InputMap
{
	static readonly HashSet<string> actions = new();
	public static void AddAction(string action) => actions.Add(action);
	public static bool HasAction(string action) => actions.Contains(action);
}

// An action counts as just pressed, or just released, in the frame after the host's command.
public static class Input
{
	internal static int Frame;
	static readonly Dictionary<string, int> pressed = new(), released = new();
	static Vector2 mouse;

	public static void ActionPress(string action)
	{
		if (!InputMap.HasAction(action)) throw new ArgumentException("no input action " + action);
		pressed.TryAdd(action, Frame + 1);
	}

	public static void ActionRelease(string action)
	{
		if (pressed.Remove(action)) released[action] = Frame + 1;
	}

	public static void WarpMouse(Vector2 position) => mouse = position;
	internal static Vector2 MousePosition => mouse;

	public static bool IsActionPressed(string action) => pressed.ContainsKey(action);
	public static bool IsActionJustPressed(string action) => pressed.TryGetValue(action, out int frame) && frame == Frame;
	public static bool IsActionJustReleased(string action) => released.TryGetValue(action, out int frame) && frame == Frame;

	public static Vector2 GetVector(string negativeX, string positiveX, string negativeY, string positiveY)
	{
		float Strength(string action) => IsActionPressed(action) ? 1 : 0;
		var vector = new Vector2(Strength(positiveX) - Strength(negativeX), Strength(positiveY) - Strength(negativeY));
		return vector.LengthSquared() > 1 ? vector.Normalized() : vector;
	}
}

public static class AudioServer
{
	static readonly List<string> names = new() { "Master" };
	static readonly List<float> volumes = new() { 0 };

	public static int BusCount
	{
		get => names.Count;
		set
		{
			for (; names.Count < value; volumes.Add(0)) names.Add("New Bus");
		}
	}

	public static void SetBusName(int busIdx, string name) => names[busIdx] = name;
	public static string GetBusName(int busIdx) => names[busIdx];
	public static int GetBusIndex(string busName) => names.IndexOf(busName);
	public static float GetBusVolumeDb(int busIdx) => volumes[busIdx];
	public static void SetBusVolumeDb(int busIdx, float volumeDb) => volumes[busIdx] = volumeDb;
}

public readonly struct Rid
{
	internal readonly NavigationRegion2D Region;
	internal Rid(NavigationRegion2D region) => Region = region;
}

// A region's map is its navigation polygon's outline.
public static class NavigationServer2D
{
	public static Vector2 MapGetRandomPoint(Rid map, uint navigationLayers, bool uniformly)
	{
		var outline = map.Region.NavigationPolygon.Outline;
		float left = outline.Min(p => p.X), top = outline.Min(p => p.Y), width = outline.Max(p => p.X) - left, height = outline.Max(p => p.Y) - top;
		while (true)
		{
			var point = new Vector2(left + width * GD.Rng.NextSingle(), top + height * GD.Rng.NextSingle());
			if (Geometry2D.IsPointInPolygon(point, outline)) return point;
		}
	}

	// The point itself when it lies inside, else the nearest point of the outline.
	public static Vector2 MapGetClosestPoint(Rid map, Vector2 toPoint)
	{
		var outline = map.Region.NavigationPolygon.Outline;
		if (Geometry2D.IsPointInPolygon(toPoint, outline)) return toPoint;
		return outline.Select((p, i) => Geometry2D.GetClosestPointToSegment(toPoint, p, outline[(i + 1) % outline.Length])).MinBy(toPoint.DistanceTo);
	}
}

// Stands in for the engine's window and input devices: reads one command a line, PATH being a node path from the
// current scene; a command that fails says why, and the game goes on.
public static class Host
{
	public static int Run(SceneTree tree, TextReader input)
	{
		for (string line; tree.ExitCode == null && (line = input.ReadLine()) != null;)
			try { Execute(tree, line); }
			catch (Exception e) { Console.WriteLine(e.Message); }
		return tree.ExitCode ?? 0;
	}

	public static void Execute(SceneTree tree, string line)
	{
		var word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (word.Length == 0) return;
		Node Find() => tree.CurrentScene.GetNode(word[1]) ?? throw new ArgumentException("no node " + word[1]);
		float Number(int i) => float.Parse(word[i], CultureInfo.InvariantCulture);
		// A player reaches only controls that are shown and, while paused, set to go on.
		T Reach<T>() where T : Control => Find() is T control && control.IsVisibleInTree() && control.CanProcess() ? control
			: throw new ArgumentException(word[1] + " is not a shown " + typeof(T).Name);
		switch (word[0])
		{
			case "press": Input.ActionPress(word[1]); break;
			case "release": Input.ActionRelease(word[1]); break;
			case "mouse": Input.WarpMouse(new Vector2(Number(1), Number(2))); break;
			case "click": Reach<BaseButton>().Press(); break;
			case "slide": Reach<Range>().Value = Number(2); break;
			case "wait": for (int i = 0; i < Number(1) && tree.ExitCode == null; i++) tree.Step(); break;
			case "get": Console.WriteLine(Find().Get(word[2])); break;
			default: throw new ArgumentException("unknown command " + word[0]);
		}
	}
}
