// The start of the mask-ability game: what the Godot engine would do to run it. It sets up the input actions, builds
// the player scene as its .tscn file would, with blank placeholder art, on the stand-in engine in stubs/Godot, and
// hands standard input to the stand-in's text host.
using Godot;
using System;
using static Godot.PackedScene;

namespace GodotPlugins.Game;

public static class Program
{
	public static int Main() => Host.Run(Start(), Console.In);

	// A new scene tree with the player scene open.
	public static SceneTree Start()
	{
		foreach (var action in new[] { "ui_left", "ui_right", "ui_up", "ui_down", "ui_attack", "ui_ability" })
			InputMap.AddAction(action);
		var tree = new SceneTree();
		tree.Root.AddChild(tree.CurrentScene = PlayerScene());
		return tree;
	}

	public static Node PlayerScene()
	{
		var player = new Player { SpawnPoint = new Vector2(64, 0) };
		var masks = Add<solverel_mask>(player, "MaskManager");
		masks.Set("masks", new[] { Mask.SLIME, Mask.JUMB });
		Add<Node2D>(masks, "outline", masks);

		var character = Add<PlayerChar>(player, "PlayerChar");
		character.CollisionLayer = 2;
		Add<CollisionShape2D>(character, "CollisionShape2D").Shape = new CircleShape2D { Radius = 20 };
		Add<AnimationPlayer>(character, "AnimationPlayer");
		Add<Sprite2D>(character, "Sprite2D").Texture = new Texture2D();
		var cooldown = Add<Timer>(character, "AttackCooldown");
		(cooldown.WaitTime, cooldown.OneShot) = (0.25, true);
		Add<AudioStreamPlayer2D>(character, "Hurt");
		character.Set("projectile", new PackedScene(SlimeBallScene));
		character.Set("ability", new PackedScene(() => new ability_slime()));
		return player;
	}

	// Its circle sees layer 1 only, so it does not touch the player on layer 2.
	static Node SlimeBallScene()
	{
		var ball = new SlimeBall();
		Add<Sprite2D>(ball, "Sprite2D").Texture = new Texture2D();
		Add<CollisionShape2D>(ball, "CollisionShape2D").Shape = new CircleShape2D { Radius = 12 };
		return ball;
	}
}
