// The start: what the Godot engine would do to run this project. It sets up project.godot's audio buses, input
// actions and main scene, and builds each scene as its .tscn file would, with blank placeholder art, on the
// stand-in engine in stubs/Godot; then it hands standard input to the stand-in's text host.
using Godot;
using System;
using static Godot.PackedScene;

namespace GodotPlugins.Game;

public static class Program
{
	/// <summary>
	/// Start caches the scenes under these paths so ChangeSceneToFile and ReloadCurrentScene find
	/// them.
	/// </summary>
	public const string TitleScenePath = "res://title_screen.tscn";
	public const string GameScenePath = "res://game.tscn";
	/// <summary>
	/// Bit flags checked as CollisionMask &amp; CollisionLayer: areas masked 4 see only NPC body
	/// areas, and balls masked 2 see only the player.
	/// </summary>
	const uint PlayerLayer = 2, NpcLayer = 4;

	static readonly PackedScene slimeBallScene = new(SlimeBallScene);

	public static int Main() => Host.Run(Start(), Console.In);

	// A new scene tree with the title scene open.
	public static SceneTree Start()
	{
		// The count must grow before buses 1 and 2 can be named; bus 0 is the master.
		AudioServer.BusCount = 3;
		AudioServer.SetBusName(1, "Music");
		AudioServer.SetBusName(2, "SFX");
		foreach (var action in new[] { "move_left", "move_right", "move_up", "move_down", "attack", "mask_toggle", "pause" })
			InputMap.AddAction(action);
		var title = new PackedScene(TitleScene);
		title.TakeOverPath(TitleScenePath);
		// The game scene is only cached here; each scene change builds fresh nodes from it.
		new PackedScene(GameScene).TakeOverPath(GameScenePath);
		var tree = new SceneTree();
		// Instantiated after TakeOverPath, so its SceneFilePath is TitleScenePath; CurrentScene is
		// set before AddChild runs _Ready.
		tree.Root.AddChild(tree.CurrentScene = title.Instantiate());
		return tree;
	}

	// Blank placeholder art under the path that its file would have.
	static Texture2D Art(string path)
	{
		// A new texture each call, replacing any texture cached under that path.
		var texture = new Texture2D();
		texture.TakeOverPath(path);
		return texture;
	}

	static Node TitleScene()
	{
		var title = new TitleScreen();
		// With title as owner, Set stores each node in title's member of that name and throws if
		// title has none.
		foreach (var name in new[] { "StartButton", "OptionsButton", "CreditsButton", "QuitButton" })
			Add<TextureButton>(title, name, title);
		var instructions = Add<Control>(title, "InstructionScreen", title);
		var credits = Add<Control>(title, "CreditScreen", title);
		var options = Add<Control>(title, "OptionScreen", title);
		Add<TextureButton>(instructions, "RealStartButton", title);
		Add<TextureButton>(credits, "CreditsBackButton", title);
		Add<TextureButton>(options, "OptionsBackButton", title);
		// With the default MinValue 0, values clamp to 0..1, so sliding to 1.5 gives 1.
		foreach (var name in new[] { "MasterVSlider", "MusicVSlider", "SFXVSlider" })
			Add<HSlider>(options, name, title).MaxValue = 1;
		// While their screens are hidden, the host cannot click these buttons or move the sliders.
		instructions.Hide();
		credits.Hide();
		options.Hide();
		title.Set("gameLoadScene", GameScenePath);
		return title;
	}

	static Node GameScene()
	{
		var game = new Node2D { Name = "Game" };
		var navmap = Add<NavigationRegion2D>(game, "NavigationRegion2D");
		navmap.NavigationPolygon = new NavigationPolygon();
		// This outline is the whole navigation map, the same size as the 1152 by 648 viewport.
		navmap.NavigationPolygon.AddOutline(new[] { new Vector2(0, 0), new Vector2(1152, 0), new Vector2(1152, 648), new Vector2(0, 648) });
		var manager = Add<Manager>(game, "Manager");
		var player = Add<PlayerChar>(game, "PlayerChar");
		manager.player = player;
		manager.npc_scene = new PackedScene(NpcScene);
		manager.Set("tabletex", Art("res://table.png"));
		manager.Set("stooltex", Art("res://stool.png"));
		manager.Set("navmap", navmap);

		// The map's centre: half of 1152 and half of 648.
		player.Position = new Vector2(576, 324);
		// The UI under the player inherits this mode, so it keeps processing while paused and its
		// pause and game-over buttons stay clickable.
		player.ProcessMode = Node.ProcessModeEnum.Always;
		player.CollisionLayer = PlayerLayer;
		Add<CollisionShape2D>(player, "CollisionShape2D").Shape = new CircleShape2D { Radius = 20 };
		Add<ColorRect>(Add<Node>(player, "DarkCanvas"), "MaskDarkness").Material = new ShaderMaterial();
		Add<Camera2D>(player, "Camera2D");
		// The walk animation loops; the attack plays its three frames once.
		var frames = new SpriteFrames();
		frames.AddAnimation("attack");
		frames.SetAnimationLoop("attack", false);
		var attack = Art("res://attack.png");
		// Three frames at 5 a second make the attack end after 0.6 s.
		for (int i = 0; i < 3; i++) frames.AddFrame("attack", attack);
		Add<AnimatedSprite2D>(player, "AnimatedSprite2D").SpriteFrames = frames;
		var target = Add<Area2D>(player, "TargetRaycast");
		target.CollisionMask = NpcLayer;
		var ahead = Add<CollisionShape2D>(target, "CollisionShape2D");
		(ahead.Position, ahead.Shape) = (new Vector2(PlayerChar.TargetDistance, 0), new CircleShape2D { Radius = 40 });
		var scare = Add<Area2D>(player, "scare_radius");
		scare.CollisionMask = NpcLayer;
		Add<CollisionShape2D>(scare, "CollisionShape2D").Shape = new CircleShape2D { Radius = 250 };

		var ui = Add<Node>(player, "UI");
		// The bar clamps values above MaxMaskPowerTime or below 0.
		Add<TextureProgressBar>(ui, "maskMeter", player).MaxValue = PlayerChar.MaxMaskPowerTime;
		Add<TextureRect>(Add<Control>(ui, "Hearts"), "heart", player).Texture = Art("res://heart.png");
		Add<Label>(ui, "scoreText", player);
		var gameOver = Add<Control>(ui, "GameOverScreen", player);
		Add<Label>(gameOver, "gameOverScoreText", player);
		foreach (var name in new[] { "RetryButton", "TitleButton", "QuitButton" })
			Add<TextureButton>(gameOver, name, player);
		var pause = Add<Control>(ui, "PauseScreen", player);
		foreach (var name in new[] { "ResumeButton", "PauseTitleButton", "PauseQuitButton" })
			Add<TextureButton>(pause, name, player);
		gameOver.Hide();
		pause.Hide();
		player.Set("emptyHeartTexture", Art("res://empty_heart.png"));
		player.Set("titleScene", TitleScenePath);
		return game;
	}

	static Node NpcScene()
	{
		var npc = new Npc { slimeball_scene = slimeBallScene };
		var sprite = Add<AnimatedSprite2D>(npc, "AnimatedSprite2D");
		foreach (var name in new[] { "VFX_Scared", "VFX_Blood", "VFX_Health", "VFX_GooCharge" })
			Add<GpuParticles2D>(sprite, name);
		Add<NavigationAgent2D>(npc, "NavigationAgent2D");
		var body = Add<Area2D>(npc, "BodyArea");
		// Only BodyArea carries NpcLayer; its radius of 24 against the target's 40 means the two
		// overlap once their centres are under 64 apart.
		body.CollisionLayer = NpcLayer;
		Add<CollisionShape2D>(body, "BodyShape").Shape = new CircleShape2D { Radius = 24 };
		Add<CollisionShape2D>(npc, "FeetShape").Shape = new CircleShape2D { Radius = 10 };
		return npc;
	}

	static Node SlimeBallScene()
	{
		// The ball sees nothing on layer 4, where the NPCs are, or on the default layer 1.
		var ball = new SlimeBall { CollisionMask = PlayerLayer };
		Add<Sprite2D>(ball, "Sprite2D").Texture = Art("res://slime_ball.png");
		Add<CollisionShape2D>(ball, "CollisionShape2D").Shape = new CircleShape2D { Radius = 12 };
		return ball;
	}
}
