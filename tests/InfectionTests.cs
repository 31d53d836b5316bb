using Godot;
using GodotPlugins.Game;
using Xunit;

// The engine's input, audio buses and random draws are static, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The infection game, from its start through the text host's commands.
public class InfectionTests
{
	internal static SceneTree Run(SceneTree tree, params string[] commands)
	{
		// The scripts run on the engine's loop; xunit's context would wait for an async _Ready that awaits frames.
		SynchronizationContext.SetSynchronizationContext(null);
		foreach (var command in commands) Host.Execute(tree, command);
		return tree;
	}

	static T Node<T>(SceneTree tree, string path) where T : class => tree.CurrentScene.GetNode<T>(path);
	static PlayerChar Player(SceneTree tree) => Node<PlayerChar>(tree, "PlayerChar");
	static List<Npc> Crowd(SceneTree tree) => Node<Node>(tree, "Manager").GetChildren().Cast<Npc>().ToList();
	static bool OnFloor(Vector2 point) => point.X is >= 0 and <= 1152 && point.Y is >= 0 and <= 648;

	// The game scene with its crowd spawned, the random draws seeded.
	static SceneTree Game()
	{
		GD.Seed(7);
		foreach (var action in new[] { "move_left", "move_right", "move_up", "move_down", "attack", "mask_toggle", "pause" })
			Input.ActionRelease(action);
		return Play(Program.Start());
	}

	// From the title scene into a game whose crowd has spawned.
	static SceneTree Play(SceneTree tree) => Run(tree, "click StartButton", "click InstructionScreen/RealStartButton", "wait 3");

	// A game whose Manager has member set to value before the level is laid out and the crowd spawned.
	static SceneTree GameWith(string member, int value)
	{
		var tree = Run(Program.Start(), "click StartButton", "click InstructionScreen/RealStartButton", "wait 1");
		Node<Manager>(tree, "Manager").Set(member, value);
		return Run(tree, "wait 2");
	}

	// Puts npc in front of the player, under the mouse, and attacks.
	static void Attack(SceneTree tree, Npc npc)
	{
		npc.GlobalPosition = Player(tree).Position + new Vector2(50, 0);
		Input.WarpMouse(npc.GlobalPosition);
		Run(tree, "press attack", "wait 1", "release attack");
	}

	// Kills three healthy NPCs, which costs the three lives.
	static SceneTree Lose(SceneTree tree)
	{
		foreach (var npc in Crowd(tree).Where(n => !n.infected && n.IsAlive()).Take(3).ToList()) Attack(tree, npc);
		return tree;
	}

	[Fact]
	public void TitleMenuShowsAndHidesItsPanelsAndQuits()
	{
		var tree = Program.Start();
		bool Shown(string path) => Node<Control>(tree, path).Visible;
		Run(tree, "click StartButton");
		Assert.True(Shown("InstructionScreen"));
		Run(tree, "click OptionsButton");
		Assert.True(Shown("OptionScreen"));
		Run(tree, "click OptionScreen/OptionsBackButton", "click CreditsButton");
		Assert.False(Shown("OptionScreen"));
		Assert.True(Shown("CreditScreen"));
		Run(tree, "click CreditScreen/CreditsBackButton", "click QuitButton");
		Assert.False(Shown("CreditScreen"));
		Assert.Equal(0, tree.ExitCode);
	}

	[Fact]
	public void SlidersSetTheirBusVolumeInDecibelsAndOpenAtIt()
	{
		Program.Start();
		AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("Music"), -6.0206f);
		var tree = Program.Start();
		Assert.Equal(0.5, Node<HSlider>(tree, "OptionScreen/MusicVSlider").Value, 3);
		Run(tree, "click OptionsButton", "slide OptionScreen/MasterVSlider 0.5", "slide OptionScreen/SFXVSlider 0");
		Assert.Equal(-6.0206f, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Master")), 0.001f);
		Assert.Equal(float.NegativeInfinity, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("SFX")));
	}

	[Fact]
	public void InstructionsStartButtonChangesToTheGameScene()
	{
		var tree = Run(Program.Start(), "click StartButton", "click InstructionScreen/RealStartButton", "wait 1");
		Assert.Equal(Program.GameScenePath, tree.CurrentScene.SceneFilePath);
	}

	[Fact]
	public void LevelPlacesTableAndChairsOnTheFloorAndSpawnsTheCrowd()
	{
		GD.Seed(7);
		// More chairs than the eight of the level, so that some random spots fall on others.
		var tree = GameWith("max_chairs", 30);
		var pieces = Node<Node>(tree, "NavigationRegion2D").GetChildren().Select(area => (Polygon2D)area.GetChildren()[0]).ToList();
		Assert.Equal(31, pieces.Count);
		Assert.All(pieces.SelectMany(piece => piece.Polygon.Select(corner => piece.GlobalPosition + corner)), corner => Assert.True(OnFloor(corner)));
		foreach (var chair in pieces.Skip(1))
			Assert.All(pieces.Where(other => other != chair), other => Assert.DoesNotContain(chair.Polygon, corner => Geometry2D.IsPointInPolygon(chair.GlobalPosition + corner - other.GlobalPosition, other.Polygon)));
		var crowd = Crowd(tree);
		Assert.Equal(50, crowd.Count);
		Assert.Equal(5, crowd.Count(n => n.infected));
		Assert.All(crowd, n => Assert.True(OnFloor(n.GlobalPosition)));
	}

	[Fact]
	public void InfectedCountRoundsUp()
	{
		var tree = GameWith("number_of_npcs", 45);
		Assert.Equal(5, Crowd(tree).Count(n => n.infected));
	}

	[Fact]
	public void CrowdRespawnsEachTimeOneInfectedRemains()
	{
		var tree = Game();
		for (int round = 0; round < 2; round++)
		{
			var old = Crowd(tree);
			foreach (var npc in old.Where(n => n.infected).Skip(1)) Attack(tree, npc);
			Run(tree, "wait 1");
			Assert.DoesNotContain(old[0], Crowd(tree));
			Assert.Equal(5, Crowd(tree).Count(n => n.infected));
		}
	}

	[Fact]
	public void CrowdIdlesOrWalksToWalkablePointsWithItsLooksWalk()
	{
		var tree = Game();
		var crowd = Crowd(tree);
		var before = crowd.Select(n => n.Position).ToList();
		Run(tree, "wait 600");
		var moved = crowd.Count(n => n.Position != before[crowd.IndexOf(n)]);
		Assert.InRange(moved, 1, 49);
		Assert.All(crowd, n => Assert.True(OnFloor(n.GetNode<NavigationAgent2D>("NavigationAgent2D").TargetPosition) && OnFloor(n.Position)));
		Assert.All(crowd, n => Assert.Matches("^(jester|lord|dame)_walk$", n.GetNode<AnimatedSprite2D>("AnimatedSprite2D").Animation));
	}

	[Fact]
	public void PlayerMovesAt300WithWalkAnimationAndFacingAndStopsWhenDead()
	{
		var tree = Game();
		var player = Player(tree);
		var sprite = Node<AnimatedSprite2D>(tree, "PlayerChar/AnimatedSprite2D");
		Run(tree, "press move_right", "wait 60", "release move_right");
		Assert.Equal(876f, player.Position.X, 0.01f);
		Assert.True(sprite.IsPlaying() && sprite.FlipH);
		Run(tree, "press move_left", "wait 1", "release move_left");
		Assert.False(sprite.FlipH);
		Run(tree, "wait 1");
		Assert.False(sprite.IsPlaying());
		player.remainingLife = 0;
		Run(tree, "press move_up", "wait 10", "release move_up");
		Assert.Equal(Vector2.Zero, player.Velocity);
	}

	[Fact]
	public void MaskTintsDarkensShowsTheSickAndDrainsWhileWorn()
	{
		var tree = Game();
		var player = Player(tree);
		Run(tree, "press mask_toggle", "wait 60", "release mask_toggle");
		Assert.Equal(Colors.Chartreuse, player.Modulate);
		Assert.True(Node<ColorRect>(tree, "PlayerChar/DarkCanvas/MaskDarkness").Visible);
		Assert.Equal(0.2f, (float)player.Get("maskRadius"), 0.001f);
		Assert.All(Crowd(tree).Where(n => n.infected), n => Assert.EndsWith("_sick", n.GetNode<AnimatedSprite2D>("AnimatedSprite2D").Animation));
		Run(tree, "press mask_toggle", "wait 30", "release mask_toggle");
		Assert.Equal(Colors.White, player.Modulate);
		Assert.Equal(4.5, Node<TextureProgressBar>(tree, "PlayerChar/UI/maskMeter").Value, 0.001);
	}

	[Fact]
	public void EmptyMaskGoesOffAndLocksUntilHalfPowerIsBack()
	{
		var tree = Game();
		var player = Player(tree);
		Run(tree, "press mask_toggle", "wait 301", "release mask_toggle");
		Assert.False(player.maskEquipped);
		Run(tree, "wait 120", "press mask_toggle", "wait 1", "release mask_toggle");
		Assert.False(player.maskEquipped);
		Run(tree, "wait 40", "press mask_toggle", "wait 1", "release mask_toggle");
		Assert.True(player.maskEquipped);
	}

	[Fact]
	public void TargetIsTheNpcInRangeNearestTheMouse()
	{
		var tree = Game();
		var player = Player(tree);
		var crowd = Crowd(tree);
		foreach (var npc in crowd.Skip(2)) npc.Kill();
		crowd[0].GlobalPosition = player.Position + new Vector2(40, -20);
		crowd[1].GlobalPosition = player.Position + new Vector2(40, 20);
		Input.WarpMouse(crowd[0].GlobalPosition);
		Run(tree, "wait 1");
		Assert.Same(crowd[0], player.Get("currentTarget"));
		Input.WarpMouse(crowd[1].GlobalPosition);
		Run(tree, "wait 1");
		Assert.Same(crowd[1], player.Get("currentTarget"));
		Assert.Equal(0f, crowd[0].Get("outlineAlpha"));
		Input.WarpMouse(player.Position - new Vector2(200, 0));
		Run(tree, "wait 1");
		Assert.Null(player.Get("currentTarget"));
	}

	[Fact]
	public void AttackCuresTheInfectedForPointsAndKillsTheHealthyForALife()
	{
		var tree = Game();
		var player = Player(tree);
		var crowd = Crowd(tree);
		var bystander = crowd.Last(n => !n.infected);
		bystander.GlobalPosition = player.Position - new Vector2(100, 0);
		var sick = crowd.First(n => n.infected);
		Attack(tree, sick);
		Assert.True(sick.cured);
		var sprite = Node<AnimatedSprite2D>(tree, "PlayerChar/AnimatedSprite2D");
		Assert.Equal(("attack", true), (sprite.Animation, sprite.IsPlaying()));
		Assert.True(bystander.GetNode<GpuParticles2D>("AnimatedSprite2D/VFX_Scared").Emitting);
		var score = Node<Label>(tree, "PlayerChar/UI/scoreText");
		Run(tree, "wait 10");
		Assert.InRange(int.Parse(score.Text["Score: ".Length..]), 1, 19);
		Run(tree, "wait 40");
		Assert.Equal("Score: 20", score.Text);
		Assert.False(sprite.IsPlaying());
		var well = crowd.First(n => !n.infected && n.IsAlive());
		Attack(tree, well);
		Assert.False(well.IsAlive());
		Assert.Equal(2, player.remainingLife);
		Assert.Same(player.Get("emptyHeartTexture"), Node<TextureRect>(tree, "PlayerChar/UI/Hearts/heart3").Texture);
		Assert.True(player.Modulate.G < 0.5f);
	}

	[Fact]
	public void ScaredInfectedNpcFleesAndThrowsASlimeBallAtThePlayer()
	{
		var tree = Game();
		var player = Player(tree);
		var crowd = Crowd(tree);
		var sick = crowd.First(n => n.infected);
		sick.GlobalPosition = player.Position + new Vector2(0, 100);
		Attack(tree, crowd.First(n => !n.infected));
		var sprite = sick.GetNode<AnimatedSprite2D>("AnimatedSprite2D");
		Run(tree, "wait 1");
		Assert.EndsWith("_scared_walk", sprite.Animation);
		int frames = 1;
		for (; tree.CurrentScene.GetNode("SlimeBall") == null && frames < 400; frames++) Run(tree, "wait 1");
		Assert.InRange(frames, 355, 365);
		Assert.True(sick.GetNode<GpuParticles2D>("AnimatedSprite2D/VFX_GooCharge").Emitting);
		var ball = tree.CurrentScene.GetNode<SlimeBall>("SlimeBall");
		Assert.Equal((player.Position - sick.Position).Normalized(), ball.direction);
	}

	[Fact]
	public void RepeatedScaresSpeedUpToThreeTimesTheMinimum()
	{
		var npc = Crowd(Game())[0];
		var speeds = new List<float>();
		for (int i = 0; i < 4; i++)
		{
			npc.BecomeScared();
			speeds.Add((float)npc.Get("movement_speed"));
		}
		Assert.Equal(new[] { 150f, 225f, 300f, 300f }, speeds);
	}

	[Fact]
	public void SlimeBallHurtsThePlayerItTouchesOrVanishesAfterFiveSeconds()
	{
		var tree = Game();
		var player = Player(tree);
		SlimeBall Throw(Vector2 from, Vector2 direction)
		{
			var ball = Crowd(tree)[0].slimeball_scene.Instantiate<SlimeBall>();
			tree.CurrentScene.AddChild(ball);
			(ball.Position, ball.direction, ball.player) = (from, direction, player);
			return ball;
		}
		var hit = Throw(player.Position - new Vector2(100, 0), new Vector2(1, 0));
		var miss = Throw(player.Position + new Vector2(0, 100), new Vector2(0, 1));
		Run(tree, "wait 30");
		Assert.Equal(50f, miss.RotationDegrees, 0.01f);
		Assert.False(hit.IsInsideTree());
		Assert.Equal(2, player.remainingLife);
		Run(tree, "wait 268");
		Assert.True(miss.IsInsideTree());
		Run(tree, "wait 4");
		Assert.False(miss.IsInsideTree());
	}

	[Fact]
	public void LastLifePausesAfterADelayAndShowsGameOverWithRetryTitleAndQuit()
	{
		var tree = Game();
		Attack(tree, Crowd(tree).First(n => n.infected));
		Lose(tree);
		Assert.All(Node<Node>(tree, "PlayerChar/UI/Hearts").GetChildren(), heart => Assert.Same(Player(tree).Get("emptyHeartTexture"), ((TextureRect)heart).Texture));
		Run(tree, "wait 45");
		Assert.False(tree.Paused);
		Run(tree, "wait 3", "press pause", "wait 1", "release pause");
		Assert.True(tree.Paused);
		Assert.False(Node<Control>(tree, "PlayerChar/UI/PauseScreen").Visible);
		Assert.Equal("Score: 20", Node<Label>(tree, "PlayerChar/UI/GameOverScreen/gameOverScoreText").Text);
		var lost = Player(tree);
		Run(tree, "click PlayerChar/UI/GameOverScreen/RetryButton", "wait 3");
		Assert.NotSame(lost, Player(tree));
		Assert.Equal(3, Player(tree).remainingLife);
		Assert.False(tree.Paused);
		Run(Lose(tree), "wait 50", "click PlayerChar/UI/GameOverScreen/TitleButton", "wait 1");
		Assert.Equal(Program.TitleScenePath, tree.CurrentScene.SceneFilePath);
		Assert.False(tree.Paused);
		Lose(Play(tree));
		Run(tree, "wait 50", "click PlayerChar/UI/GameOverScreen/QuitButton");
		Assert.Equal(0, tree.ExitCode);
	}

	[Fact]
	public void PausingStopsTheCrowdUntilPauseOrResumeAndOffersTitleAndQuit()
	{
		var tree = Game();
		var crowd = Crowd(tree);
		var screen = Node<Control>(tree, "PlayerChar/UI/PauseScreen");
		Run(tree, "press pause", "wait 1", "release pause");
		Assert.True(tree.Paused && screen.Visible);
		var still = crowd.Select(n => n.Position).ToList();
		Run(tree, "wait 120");
		Assert.Equal(still, crowd.Select(n => n.Position));
		Run(tree, "press pause", "wait 1", "release pause");
		Assert.False(tree.Paused || screen.Visible);
		Run(tree, "press pause", "wait 1", "release pause", "click PlayerChar/UI/PauseScreen/ResumeButton");
		Assert.False(tree.Paused || screen.Visible);
		Run(tree, "press pause", "wait 1", "release pause", "click PlayerChar/UI/PauseScreen/PauseTitleButton", "wait 1");
		Assert.Equal(Program.TitleScenePath, tree.CurrentScene.SceneFilePath);
		Assert.False(tree.Paused);
		Run(Play(tree), "press pause", "wait 1", "release pause");
		Run(tree, "click PlayerChar/UI/PauseScreen/PauseQuitButton");
		Assert.Equal(0, tree.ExitCode);
	}
}
