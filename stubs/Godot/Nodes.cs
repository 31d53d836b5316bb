// Stands in for the Godot 4 engine's 2D and GUI nodes, with only what the scripts and the starts call. No renderer and
// no physics solver: bodies move by their velocity, and areas overlap where their circles do.
namespace Godot;

public partial class CanvasItem : Node
{
	readonly Dictionary<string, object> instanceShaderParameters = new();

	public Color Modulate { get; set; } = Colors.White;
	public Color SelfModulate { get; set; } = Colors.White;
	public Material Material { get; set; }
	public bool Visible { get; set; } = true;
	public int ZIndex { get; set; }

	public void Show() => Visible = true;
	public void Hide() => Visible = false;
	public bool IsVisibleInTree() => Visible && (GetParent() is not CanvasItem parent || parent.IsVisibleInTree());
	public Vector2 GetGlobalMousePosition() => Input.MousePosition;
	public void SetInstanceShaderParameter(string name, object value) => instanceShaderParameters[name] = value;
}

public partial class Node2D : CanvasItem
{
	public Vector2 Position { get; set; }
	public float Rotation { get; set; }
	public Vector2 Scale { get; set; } = Vector2.One;

	public float RotationDegrees
	{
		get => Rotation * 180 / MathF.PI;
		set => Rotation = value * MathF.PI / 180;
	}

	// Composes through Node2D parents only, as a plain Node breaks the chain.
	public Transform2D GlobalTransform => GetParent() is Node2D parent ? parent.GlobalTransform * new Transform2D(Rotation, Scale, Position) : new Transform2D(Rotation, Scale, Position);

	public Vector2 GlobalPosition
	{
		get => GlobalTransform.Origin;
		set => Position = GetParent() is Node2D parent ? parent.GlobalTransform.AffineInverse() * value : value;
	}

	public Transform2D GetGlobalTransformWithCanvas() => GlobalTransform;
	public void LookAt(Vector2 point) => Rotation += (point - GlobalPosition).Angle() - GlobalTransform.Rotation;
}

public partial class Sprite2D : Node2D
{
	public Texture2D Texture { get; set; }
	public Vector2 Offset { get; set; }
	public bool FlipH { get; set; }
}

// Animations by name: how many frames each has and whether it loops. All play at Godot's default 5 frames a second.
public partial class SpriteFrames : Resource
{
	readonly Dictionary<string, (int Frames, bool Loop)> animations = new() { ["default"] = (0, true) };

	public void AddAnimation(string anim) => animations[anim] = (0, true);
	public void SetAnimationLoop(string anim, bool loop) => animations[anim] = (animations[anim].Frames, loop);
	public void AddFrame(string anim, Texture2D texture) => animations[anim] = (animations[anim].Frames + 1, animations[anim].Loop);
	internal bool Ended(string anim, double time) => animations.TryGetValue(anim, out var a) && !a.Loop && time >= a.Frames / 5.0;
}

// An animation that does not loop stops at its end; one that the sprite's frames do not hold plays on.
public partial class AnimatedSprite2D : Node2D
{
	bool playing;
	double time;
	public string Animation { get; set; } = "default";
	public SpriteFrames SpriteFrames { get; set; }
	public bool FlipH { get; set; }

	// Another animation, or one that has ended, starts from its beginning; a paused one resumes.
	public void Play(string name = null)
	{
		name ??= Animation;
		if (name != Animation || Ended()) time = 0;
		Animation = name;
		playing = true;
	}

	public void Pause() => playing = false;
	public bool IsPlaying() => playing;

	bool Ended() => SpriteFrames?.Ended(Animation, time) == true;

	public override void _Process(double delta)
	{
		if (!playing) return;
		time += delta;
		playing = !Ended();
	}
}

public partial class AnimationPlayer : Node
{
	float speed;
	public string CurrentAnimation { get; private set; } = "";
	public double CurrentAnimationPosition { get; set; }

	public void Play(string name) => (CurrentAnimation, speed) = (name, 1);
	public void PlayBackwards(string name) => (CurrentAnimation, speed) = (name, -1);
	public float GetPlayingSpeed() => speed;
}

public partial class Polygon2D : Node2D
{
	public Vector2[] Polygon { get; set; } = Array.Empty<Vector2>();
}

public partial class Camera2D : Node2D { }

public partial class GpuParticles2D : Node2D
{
	public bool Emitting { get; set; }
}

public partial class AudioStreamPlayer2D : Node2D
{
	public bool Playing { get; private set; }
	public void Play() => Playing = true;
}

public partial class Shape2D : Resource { }

public partial class CircleShape2D : Shape2D
{
	public float Radius { get; set; } = 10;
}

public partial class CollisionShape2D : Node2D
{
	public Shape2D Shape { get; set; }
	public bool Disabled { get; set; }
}

public partial class CollisionObject2D : Node2D
{
	public uint CollisionLayer { get; set; } = 1;
	public uint CollisionMask { get; set; } = 1;

	IEnumerable<(Vector2 Center, float Radius)> Circles() => GetChildren().OfType<CollisionShape2D>()
		.Where(s => !s.Disabled && s.Shape is CircleShape2D).Select(s => (s.GlobalPosition, ((CircleShape2D)s.Shape).Radius));

	// Whether other lies on a layer in this object's mask and a circle of each overlaps.
	internal bool Sees(CollisionObject2D other) => other != this && (CollisionMask & other.CollisionLayer) != 0
		&& Circles().Any(a => other.Circles().Any(b => a.Center.DistanceTo(b.Center) < a.Radius + b.Radius));
}

public partial class Area2D : CollisionObject2D
{
	readonly HashSet<CharacterBody2D> bodies = new();

	public delegate void BodyEnteredEventHandler(Node2D body);
	public event BodyEnteredEventHandler BodyEntered;

	public List<Area2D> GetOverlappingAreas() => IsInsideTree() ? GetTree().Nodes().OfType<Area2D>().Where(Sees).ToList() : new();
	public bool HasOverlappingAreas() => GetOverlappingAreas().Count > 0;

	// BodyEntered fires once when a body starts to overlap.
	internal void CheckBodies(IEnumerable<CharacterBody2D> all)
	{
		foreach (var body in all)
			if (!Sees(body)) bodies.Remove(body);
			else if (bodies.Add(body)) BodyEntered?.Invoke(body);
	}
}

public partial class CharacterBody2D : CollisionObject2D
{
	public Vector2 Velocity { get; set; }

	public bool MoveAndSlide()
	{
		Position += Velocity * SceneTree.Delta;
		return false;
	}
}

public partial class NavigationPolygon : Resource
{
	internal Vector2[] Outline = Array.Empty<Vector2>();
	public void AddOutline(Vector2[] outline) => Outline = outline;
}

public partial class NavigationRegion2D : Node2D
{
	public NavigationPolygon NavigationPolygon { get; set; }
	public Rid GetNavigationMap() => new(this);
	// The outline is the map as it stands, so nothing needs baking.
	public void BakeNavigationPolygon(bool onThread = true) { }
}

// Heads straight for the target.
public partial class NavigationAgent2D : Node
{
	public Vector2 TargetPosition { get; set; }
	public float TargetDesiredDistance { get; set; } = 10;
	public Vector2 GetNextPathPosition() => TargetPosition;
	public bool IsTargetReached() => GetParent<Node2D>().GlobalPosition.DistanceTo(TargetPosition) <= TargetDesiredDistance;
}

public partial class Control : CanvasItem
{
	public Vector2 Position { get; set; }
	public Vector2 Size { get; set; }
}

public partial class ColorRect : Control { }

public partial class Label : Control
{
	public string Text { get; set; } = "";
}

public partial class TextureRect : Control
{
	public Texture2D Texture { get; set; }
}

public partial class BaseButton : Control
{
	public event Action Pressed;
	internal void Press() => Pressed?.Invoke();
}

public partial class TextureButton : BaseButton { }

public partial class Range : Control
{
	double value;

	public delegate void ValueChangedEventHandler(double value);
	public event ValueChangedEventHandler ValueChanged;

	public double MinValue { get; set; }
	public double MaxValue { get; set; } = 100;

	public double Value
	{
		get => value;
		set
		{
			var old = this.value;
			SetValueNoSignal(value);
			if (this.value != old) ValueChanged?.Invoke(this.value);
		}
	}

	public void SetValueNoSignal(double value) => this.value = Math.Clamp(value, MinValue, MaxValue);
}

public partial class HSlider : Range { }

public partial class TextureProgressBar : Range { }
