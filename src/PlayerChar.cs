/*
 * The player character for a Godot 2D game: it moves from input, aims at nearby NPCs nearest the
 * mouse, and attacks them, curing infected ones for points or killing healthy ones at the cost of
 * a life. A mask power drains while worn and recharges while off, and drives a shader darkness
 * overlay whose circle shrinks with the remaining power. Lives show as heart icons, the score
 * counts up through a tween, and losing the last life pauses the tree and opens a game-over
 * screen. _Ready wires the pause, retry, title and quit buttons.
 */
using Godot;
using System.Collections.Generic;

public partial class PlayerChar : CharacterBody2D
{

	/// <summary>
	/// At zero or below, pause, mask, attack and movement input are all ignored; the value also
	/// indexes allHearts.
	/// </summary>
	public int remainingLife = MaxLife;
	public const float Speed = 300.0f;
	public const float TargetDistance = 50.0f;

	public const int MaxLife = 3;

	int score = 0;
	int displayScore = 0;
	Tween scoreTween;

	public const double MaxMaskPowerTime = 5.0;
	public const float MaxMaskRadius = 0.25f;
	public const float MaxMaskFeather = 0.1f;

    /// <summary>
    /// Seconds of mask power, kept between 0 and MaxMaskPowerTime, and shown directly as the meter
    /// value.
    /// </summary>
    private double maskPowerTime = MaxMaskPowerTime;
	private float maskRadius = MaxMaskRadius;
	private float maskFeather = MaxMaskFeather;
    /// <summary>
    /// Goes false when power runs dry and true again once it recharges to MaskTimeoutLength.
    /// </summary>
    private bool canEquipMask = true;
	private bool showMaskVisual = false;

	public const float MaskTimeoutLength = 2.5f;
	public bool maskEquipped = false;

	/// <summary>
	/// Non-null only while the closing animation runs, so at most one is created.
	/// </summary>
	Tween maskEffectEndTween;

	[Export]
	TextureProgressBar maskMeter;
	[Export]
	TextureRect heart;
	[Export]
	Label scoreText;
	[Export]
	Label gameOverScoreText;
	[Export]
	Texture2D emptyHeartTexture;

	List<TextureRect> allHearts;
	[Export]
	Control GameOverScreen;

	[Export]
	Control PauseScreen;

	[Export]
	TextureButton RetryButton;
	[Export]
	TextureButton TitleButton;
	[Export]
	TextureButton QuitButton;

	[Export]
	TextureButton ResumeButton;
	[Export]
	TextureButton PauseTitleButton;
	[Export]
	TextureButton PauseQuitButton;

	[Export(PropertyHint.File, "*.tscn")]
	private string titleScene;

	ColorRect maskDarkness;
	ShaderMaterial sMaterial;
	Camera2D playerCam;
	Area2D targetRaycast;
	Npc currentTarget;
	Area2D scare_area;
	AnimatedSprite2D sprite;

	[Signal]
	public delegate void RetryPressedEventHandler();

	public override void _Ready()
	{
		// Starts loading the title scene in the background with cache reuse.
		ResourceLoader.LoadThreadedRequest(titleScene, "", false, ResourceLoader.CacheMode.Reuse);
		maskDarkness = GetNode<ColorRect>("DarkCanvas/MaskDarkness");
		sMaterial = maskDarkness.Material as ShaderMaterial;
		sMaterial.SetShaderParameter("screen_dimension", GetViewport().GetVisibleRect().Size);
		maskDarkness.Size = GetViewport().GetVisibleRect().Size;
		maskDarkness.Position = GetViewport().GetVisibleRect().Position;

		playerCam = GetNode<Camera2D>("Camera2D");
		targetRaycast = GetNode<Area2D>("TargetRaycast");
		scare_area = GetNode<Area2D>("scare_radius");
		sprite = GetNode<AnimatedSprite2D>("AnimatedSprite2D");

		// Keeps the overlay and its shader size matched to the visible rect after each window
		// resize.
		GetTree().Root.SizeChanged += () => { maskDarkness.Size = GetViewport().GetVisibleRect().Size; sMaterial.SetShaderParameter("screen_dimension", GetViewport().GetVisibleRect().Size); maskDarkness.Position = GetViewport().GetVisibleRect().Position; };

		allHearts = new List<TextureRect>();
		allHearts.Add(heart);

		// add 2 hearts for a total of 3 hearts
		for (int i = 1; i < MaxLife; i++)
		{
			TextureRect nH = heart.Duplicate() as TextureRect;
			heart.GetParent().AddChild(nH);
			allHearts.Add(nH);
		}

		RetryButton.Pressed += RetryButtonPressed;
		TitleButton.Pressed += TitleButtonPressed;
		PauseTitleButton.Pressed += TitleButtonPressed;

		QuitButton.Pressed += () =>
		{
			GetTree().Quit();
		};
		PauseQuitButton.Pressed += () =>
		{
			GetTree().Quit();
		};

		ResumeButton.Pressed += () =>
		{
			GetTree().Paused = false;
			PauseScreen.Hide();
		};
	}

	void TitleButtonPressed()
	{
		GetTree().Paused = false;
		GetTree().ChangeSceneToFile(titleScene);
	}

	void RetryButtonPressed()
	{
		EmitSignal(SignalName.RetryPressed);
		GameOverScreen.Hide();
		GetTree().Paused = false;
		GetTree().ReloadCurrentScene();
	}

	public override void _Process(double delta)
	{
		// Gated on life so the game-over pause can't be lifted with the pause key.
		if (Input.IsActionJustPressed("pause") && remainingLife > 0)
		{
			if (!GetTree().Paused)
			{
				PauseScreen.Show();
				GetTree().Paused = true;
			}
			else
			{
				GetTree().Paused = false;
				PauseScreen.Hide();
			}
		}
		if (Input.IsActionJustPressed("mask_toggle") && remainingLife > 0)
		{
			// Toggles, but forces the mask off while locked; a voluntary removal hides the overlay
			// at once, while a locked state leaves it up for the closing animation.
			maskEquipped = !maskEquipped;
			if (!canEquipMask)
				maskEquipped = false;
			if (maskEquipped == false && canEquipMask)
				showMaskVisual = false;
		}

		Modulate = (maskEquipped) ? Colors.Chartreuse : Colors.White;

		if (maskEquipped)
		{
			showMaskVisual = true;

			maskPowerTime -= delta;

			// Running dry locks the mask until it recharges.
			if (maskPowerTime <= 0)
			{
				maskEquipped = false;
				canEquipMask = false;
			}
		}
		else
		{
			// add power up over time, cap at MaxMaskPower
			maskPowerTime += delta;
			maskPowerTime = Mathf.Min(maskPowerTime, MaxMaskPowerTime);
			// After running dry, the mask needs 2.5 of its 5 seconds back before it can be
			// equipped again.
			if (maskPowerTime >= MaskTimeoutLength)
			{
				canEquipMask = true;
			}
		}

		maskMeter.Value = maskPowerTime;
		maskDarkness.Visible = showMaskVisual;

		if (showMaskVisual)
		{
			var player_center = GetGlobalTransformWithCanvas().Origin;
			sMaterial.SetShaderParameter("player_screen_pos", player_center);

			if (canEquipMask)
			{
				// Radius and feather scale linearly with power: at 2.5 of 5 seconds, radius is
				// 0.125 and feather 0.05.
				maskRadius = Mathf.Lerp(0, MaxMaskRadius, (float)(maskPowerTime / MaxMaskPowerTime));
				maskFeather = Mathf.Lerp(0, MaxMaskFeather, (float)(maskPowerTime / MaxMaskPowerTime));
			}
			else if (maskEffectEndTween == null)
			{
				// When locked, the circle jumps wide and flips, shrinks to zero over 0.8 seconds,
				// then the callback hides the overlay and clears the tween so it can run again.
				maskRadius = 2;
				maskFeather = 0.6f;
				sMaterial.SetShaderParameter("flip", true);
				maskEffectEndTween = CreateTween();
				maskEffectEndTween.TweenProperty(this, "maskRadius", 0f, 0.8);
				maskEffectEndTween.Parallel().TweenProperty(this, "maskFeather", 0f, 0.8);
				maskEffectEndTween.TweenCallback(Callable.From(() =>
				{
					maskDarkness.Hide();
					sMaterial.SetShaderParameter("flip", false);
					showMaskVisual = false;
					maskEffectEndTween.Kill();
					maskEffectEndTween = null;
				}));
			}

			sMaterial.SetShaderParameter("circle_radius", maskRadius);
			sMaterial.SetShaderParameter("circle_feather", maskFeather);
		}


		// Turns the targeting area toward the mouse, so only NPCs it overlaps can be targeted.
		targetRaycast.LookAt(GetGlobalMousePosition());

		// if there are npcs overlapping, target the one closest to the mouse
		// if there are no npcs overlapping, the currentTarget is null
		if (targetRaycast.HasOverlappingAreas())
		{
			var npcsInMask = targetRaycast.GetOverlappingAreas();

			Npc closestNpcBody = npcsInMask[0].GetParent<Npc>();
			
			if (npcsInMask.Count > 1) {
				// Squared distances keep the same ordering without a square root.
				float closestDist = (closestNpcBody.GlobalPosition - GetGlobalMousePosition()).LengthSquared();
				for (int i = 1; i < npcsInMask.Count; i++) {
					float thisDist = (npcsInMask[i].GlobalPosition - GetGlobalMousePosition()).LengthSquared();
					if (thisDist < closestDist) {
						closestNpcBody = npcsInMask[i].GetParent<Npc>();
						closestDist = thisDist;
					}
				}
			}

			// Start and stop are called only when the target changes, not every frame.
			if (currentTarget == null || currentTarget != closestNpcBody)
			{
				if (currentTarget != null)
					currentTarget.StopTargeting();
				currentTarget = closestNpcBody;
				currentTarget.StartTargeting();
			}

			if (Input.IsActionJustPressed("attack") && remainingLife > 0)
			{
				sprite.Play("attack");
				// A healthy target is killed and costs a life; an infected one is cured for 20
				// points.
				if (!currentTarget.infected)
				{
					currentTarget.Kill();
					TakeDamage();
				}
				else
				{
					currentTarget.Cure();
					SetScore(score + 20);
				}

                // Every living NPC in the scare radius is scared on each attack, whichever target
                // was hit.
                foreach (var s in scare_area.GetOverlappingAreas())
                {
                    GD.Print("Scared NPC!");
                    Npc npc = s.GetParent<Npc>();
                    if (npc != null && npc.IsAlive())
                    {
                        npc.BecomeScared();
                    }
                }
			}
		}
		else
		{
			if (currentTarget != null)
				currentTarget.StopTargeting();
			currentTarget = null;
		}
		// Walking and idle updates wait until the attack animation finishes.
		if (sprite.Animation == "attack" && sprite.IsPlaying())
		{
			// Walking and standing wait until the attack animation has played out.
		}
		else if (Velocity.X != 0 || Velocity.Y != 0)
		{
			sprite.Play("default");
		}
		else
		{
			sprite.Pause();
		}
		// Zero horizontal velocity keeps the last facing.
		if (Velocity.X > 0)
		{
			sprite.FlipH = true;
		}
		else if (Velocity.X < 0)
		{
			sprite.FlipH = false;
		}

		// Shows the tweened displayScore, which lags behind score.
		scoreText.Text = "Score: " + displayScore;
	}

	void SetScore(int val)
	{
		// Killing the old tween lets a new one start from the current displayed value; for
		// example, going from 40 to 60 counts up over 0.67 seconds.
		scoreTween?.Kill();
		score = val;
		if (val != displayScore)
		{
			scoreTween = CreateTween();
			scoreTween.SetTrans(Tween.TransitionType.Sine);
			scoreTween.SetEase(Tween.EaseType.Out);
			scoreTween.TweenProperty(this, "displayScore", score, 0.67);
			GD.Print("let's go!");
		}
	}

	public bool MaskOn()
	{
		return maskEquipped;
	}

	public void TakeDamage()
	{
		remainingLife--;
		// The guard keeps the index from going negative if damage comes after the last life.
		if (remainingLife >= 0)
		{
			// Make the most recently added heart empty
			allHearts[remainingLife].Texture = emptyHeartTexture;
		}

		var t = CreateTween();
		Modulate = Colors.Red;
		// Flashes red, then fades back to white over 0.3 seconds.
		t.TweenProperty(this, "modulate", Colors.White, 0.3);
		t.TweenCallback(Callable.From(() =>
		{
			t.Kill();
		}));

		if (remainingLife <= 0)
		{
			// The 0.8 second delay lets the flash and attack play before the tree pauses.
			GetTree().CreateTimer(0.8).Timeout += () =>
			{
				GetTree().Paused = true;
				GameOverScreen.Show();
				gameOverScoreText.Text = "Score: " + score;
			};
		}
	}

	public override void _PhysicsProcess(double delta)
	{
		Vector2 velocity = Velocity;

		// The result has length at most 1, so diagonal movement is no faster than straight
		// movement.
		Vector2 direction = Input.GetVector("move_left", "move_right", "move_up", "move_down");

		if (direction != Vector2.Zero && remainingLife > 0)
		{
			velocity = direction * Speed;
		}
		else
		{
			// Velocity never exceeds Speed in length, so moving toward zero by Speed stops the
			// player within one physics frame.
			velocity = Velocity.MoveToward(Vector2.Zero, Speed);
		}

		Velocity = velocity;
		MoveAndSlide();
	}
}
