extern alias Solverel;
using Godot;
using Xunit;
using static InfectionTests;
using MaskGame = Solverel::GodotPlugins.Game.Program;
using MaskManager = Solverel::solverel_mask;
using MaskPlayer = Solverel::PlayerChar;
using MaskSlimeBall = Solverel::SlimeBall;
using SlimeAbility = Solverel::ability_slime;

// The mask-ability player, from its start through the text host's commands.
public class MaskPlayerTests
{
	static SceneTree Start()
	{
		foreach (var action in new[] { "ui_left", "ui_right", "ui_up", "ui_down", "ui_attack", "ui_ability" })
			Input.ActionRelease(action);
		return MaskGame.Start();
	}

	// The player scene's children, but under a plain Node2D in place of the Player.
	static SceneTree Unparented(params string[] children)
	{
		var scene = MaskGame.PlayerScene();
		var tree = new SceneTree();
		tree.Root.AddChild(tree.CurrentScene = new Node2D());
		foreach (var child in children.Select(scene.GetNode))
		{
			scene.RemoveChild(child);
			tree.CurrentScene.AddChild(child);
		}
		return tree;
	}

	static MaskPlayer Player(SceneTree tree) => tree.CurrentScene.GetNode<MaskPlayer>("PlayerChar");
	static AnimationPlayer Animation(SceneTree tree) => tree.CurrentScene.GetNode<AnimationPlayer>("PlayerChar/AnimationPlayer");
	static List<MaskSlimeBall> Balls(SceneTree tree) => tree.CurrentScene.GetChildren().OfType<MaskSlimeBall>().ToList();

	[Fact]
	public void MovesAt256WithWalkAnimationAndFacingAndIdlesWhenStopped()
	{
		var tree = Start();
		Run(tree, "press ui_left", "wait 60", "release ui_left");
		Assert.Equal(-256f, Player(tree).Position.X, 0.01f);
		Assert.Equal(("walk_left", 1f), (Animation(tree).CurrentAnimation, Animation(tree).GetPlayingSpeed()));
		Assert.True(tree.CurrentScene.GetNode<Sprite2D>("PlayerChar/Sprite2D").FlipH);
		Run(tree, "wait 1");
		Assert.Equal(Vector2.Zero, Player(tree).Velocity);
		Assert.Equal(-1f, Animation(tree).GetPlayingSpeed());
	}

	[Fact]
	public void ShootsTheWayItFacesAtMostOncePerQuarterSecond()
	{
		var tree = Start();
		Run(tree, "press ui_left", "press ui_down", "wait 1", "release ui_left", "release ui_down");
		Run(tree, "press ui_attack", "wait 1", "release ui_attack", "wait 5", "press ui_attack", "wait 1", "release ui_attack");
		Assert.Equal(new Vector2(-1, 0), Assert.Single(Balls(tree)).direction);
		Run(tree, "wait 10", "press ui_attack", "wait 1", "release ui_attack");
		Assert.Equal(2, Balls(tree).Count);
	}

	[Fact]
	public void UpAndDownSelectTheNextAndPreviousMaskWrappingRound()
	{
		var tree = Start();
		var selected = new List<int>();
		foreach (var action in new[] { "ui_up", "ui_up", "ui_down" })
		{
			Run(tree, "press " + action, "wait 1", "release " + action);
			selected.Add(MaskManager._selected);
		}
		Assert.Equal(new[] { 1, 0, 1 }, selected);
	}

	[Fact]
	public void HeldAbilityShowsItsOutlineAndLettingGoActivatesTheSlimeAbilityAtTheSpawnPoint()
	{
		var tree = Start();
		var outline = tree.CurrentScene.GetNode<Node2D>("MaskManager/outline");
		Run(tree, "press ui_ability", "wait 2");
		Assert.True(outline.Visible);
		Run(tree, "release ui_ability", "wait 2");
		Assert.False(outline.Visible);
		var ability = Assert.Single(tree.CurrentScene.GetChildren().OfType<SlimeAbility>());
		Assert.True(ability.active);
		Assert.Equal(((Solverel::Player)tree.CurrentScene).SpawnPoint, ability.Position);

		tree = Unparented("MaskManager", "PlayerChar");
		Player(tree).Position = new Vector2(5, 6);
		Run(tree, "press ui_ability", "wait 1", "release ui_ability", "wait 1");
		Assert.Equal(new Vector2(5, 6), Assert.Single(tree.CurrentScene.GetChildren().OfType<SlimeAbility>()).Position);
	}

	[Fact]
	public void NoAbilityWithoutAHeldMask()
	{
		var tree = Start();
		MaskManager._masks.Clear();
		Run(tree, "press ui_up", "press ui_ability", "wait 1", "release ui_up", "release ui_ability", "wait 1");
		Assert.Empty(tree.CurrentScene.GetChildren().OfType<SlimeAbility>());
	}

	[Fact]
	public void SlimeBallHurtsThePlayerAndTheLastHealthSaysGameOver()
	{
		var tree = Start();
		var player = Player(tree);
		var output = new StringWriter();
		var standard = Console.Out;
		Console.SetOut(output);
		try
		{
			for (int hit = 0; hit < 10; hit++)
			{
				Assert.DoesNotContain("Game Over!", output.ToString());
				var ball = ((PackedScene)player.Get("projectile")).Instantiate<MaskSlimeBall>();
				ball.CollisionMask = player.CollisionLayer;
				tree.CurrentScene.AddChild(ball);
				ball.Position = player.Position;
				Run(tree, "wait 1");
			}
		}
		finally { Console.SetOut(standard); }
		Assert.Equal(0, player.Health());
		Assert.True(tree.CurrentScene.GetNode<AudioStreamPlayer2D>("PlayerChar/Hurt").Playing);
		Assert.Contains("Game Over!", output.ToString());
	}

	[Fact]
	public void HealthComesFromTheMaskManagerAndAnOpenMenuStopsAllInput()
	{
		var scene = MaskGame.PlayerScene();
		scene.GetNode("MaskManager").Set("health", 4);
		var tree = new SceneTree();
		tree.Root.AddChild(tree.CurrentScene = scene);
		Assert.Equal(4, Player(tree).Health());
		MaskManager.instance.in_menu = true;
		Run(tree, "press ui_right", "press ui_attack", "wait 5", "release ui_right", "release ui_attack");
		Assert.Equal(Vector2.Zero, Player(tree).Position);
		Assert.Empty(Balls(tree));
		Assert.Equal("idle", Animation(tree).CurrentAnimation);

		MaskManager.instance = null;
		tree = Unparented("PlayerChar");
		Run(tree, "press ui_right", "press ui_ability", "wait 60", "release ui_right", "release ui_ability", "wait 1");
		Assert.Equal(10, Player(tree).Health());
		Assert.Equal(256f, Player(tree).Position.X, 0.01f);
	}
}
