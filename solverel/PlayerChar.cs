/*
 * Moves a player-controlled 2D body in Godot. Each physics tick reads input to set velocity and
 * the walk animation, fires a projectile once an attack cooldown timer has run out, and passes
 * ability, up and down input to the shared solverel_mask instance. While controllerIsActive is
 * false, or that instance reports in_menu, the body is halted and input is ignored. Releasing the
 * ability action spawns the ability scene. Health starts from the mask instance and drops by one
 * per TakeDamage call.
 */
using Godot;

public partial class PlayerChar : CharacterBody2D
{
	[Export] float SPEED = 256.0f;

	[Export] PackedScene projectile;

	AnimationPlayer animationPlayer;
	Sprite2D sprite;
	Timer attack_cooldown_timer;
	Area2D area;
	AudioStreamPlayer2D _hurt;

	private int health = 10;
	public bool controllerIsActive = true;

	public override void _Ready()
	{
		animationPlayer = GetNode<AnimationPlayer>("AnimationPlayer");
		sprite = GetNode<Sprite2D>("Sprite2D");
		attack_cooldown_timer = GetNode<Timer>("AttackCooldown");
		_hurt = GetNode<AudioStreamPlayer2D>("Hurt");

		// Health carries over from solverel_mask.instance when it exists, otherwise stays at 10.
		if (solverel_mask.instance != null)
		{
			health = solverel_mask.instance.keepMask();
		}
	}

	/// <summary>
	/// Keeps the sign of the last nonzero horizontal input, so facing and firing direction persist while idle;
	/// Y stays 0.
	/// </summary>
	Vector2 forward_vec = new Vector2(1, 0);
	public override void _PhysicsProcess(double delta)
	{
		Vector2 velocity = Velocity;

		solverel_mask mask_manager = solverel_mask.instance;

		// && binds tighter than ||, so the menu check only applies when a mask instance exists.
		if (!controllerIsActive || mask_manager != null && mask_manager.in_menu)
		{
			velocity.X = 0;
			velocity.Y = 0;
			Velocity = velocity;
			animationPlayer.PlayBackwards("idle");
			return;
		}

		// GetVector limits the result to length 1, so diagonals do not exceed SPEED: right plus
		// down gives about (0.707, 0.707) * 256, roughly (181, 181).
		Vector2 direction = Input.GetVector("ui_left", "ui_right", "ui_up", "ui_down");
		if (direction != Vector2.Zero)
		{
			velocity = direction * SPEED;
			// Only horizontal input changes facing, so moving straight up or down keeps the last
			// direction.
			if (direction.X != 0) forward_vec.X = Mathf.Sign(direction.X);

			// Play animations
			animationPlayer.Play("walk_left");
			sprite.FlipH = (forward_vec.X < 0);
		}
		else
		{
			velocity.X = 0;
			velocity.Y = 0;

			// Play animations
			animationPlayer.PlayBackwards("walk_left");
			// Rewinds the walk animation to its start while idle.
			animationPlayer.CurrentAnimationPosition = 0.0;
        }

		if (Input.IsActionJustPressed("ui_attack"))
		{
			if (attack_cooldown_timer == null)
			{
				GD.Print("Attack Cooldown is NULL");
			}
			else
			{
				// TimeLeft is 0 once the timer has stopped, and Start() makes it nonzero again, so
				// at most one projectile fires per cooldown run.
				if (attack_cooldown_timer.TimeLeft <= 0.0f)
				{
					Projectile();
					attack_cooldown_timer.Start();
				}
			}

		}

		// ActivateAbility is called on every held frame. On the release frame IsActionPressed is
		// already false, so StopOutline runs before the release check below.
		if (Input.IsActionPressed("ui_ability"))
		{
			mask_manager?.ActivateAbility();
		}
		else
		{
			mask_manager?.StopOutline();
		}

		if (Input.IsActionJustReleased("ui_ability"))
		{
			// The ability only spawns if ActivateAbility, called once more on release, returns
			// true.
			if (mask_manager != null && mask_manager.ActivateAbility())
            {
				Ability();
			}
		}

		// ui_up and ui_down also feed the movement vector above, so vertical movement changes the
		// mask as well.
		if (Input.IsActionJustPressed("ui_down"))
		{
			mask_manager?.DecreaseMask();
		}

		if (Input.IsActionJustPressed("ui_up"))
		{
			mask_manager?.IncreaseMask();
		}

		Velocity = velocity;
		MoveAndSlide();
	}

	[Export]
	PackedScene ability;
	void Ability()
	{
		// The current mask is looked up in the static _masks list by _selected. A value outside
		// these cases spawns nothing.
		switch (solverel_mask._masks[solverel_mask._selected])
        {
			case Mask.SLIME:
				SlimeAbility();
				break;

			case Mask.JUMB:
				JumbAbility();
				break;

			case Mask.KAZZOUREET:
				KazzoureetAbility();
				break;

			case Mask.TOX:
				ToxAbility();
				break;

			case Mask.KRIT:
				KritAbility();
				break;

			case Mask.PHAZO:
				PhazoAbility();
				break;
        }
	}

	void SlimeAbility()
	{
		Node parent = GetParent();
		//ability instance
		var instance = (ability_slime)ability.Instantiate();

		// With a Player parent, the spawn point comes from its ActivateAbility result. Otherwise
		// Position is used, which is valid because the instance joins the same parent.
		Player player = GetParent() as Player;
		if (player != null)
        {
			var player_instance = player.ActivateAbility();
			instance.Position = player_instance.SpawnPoint;
        }
        else
        {
			instance.Position = Position;
        }
        parent.AddChild(instance);
		// Called after AddChild, so the node is already in the tree when it activates.
		instance.activateAbility();

	}

	void JumbAbility()
	{
		Node parent = GetParent();
		//ability instance
		var instance = (ability_base)ability.Instantiate();

		Player player = GetParent() as Player;
		if (player != null)
		{
			var player_instance = player.ActivateAbility();
			instance.Position = player_instance.SpawnPoint;
		}
		else
		{
			instance.Position = Position;
		}
		parent.AddChild(instance);
	}

	void KazzoureetAbility()
	{
		Node parent = GetParent();
		//ability instance
		var instance = (ability_base)ability.Instantiate();

		Player player = GetParent() as Player;
		if (player != null)
		{
			var player_instance = player.ActivateAbility();
			instance.Position = player_instance.SpawnPoint;
		}
		else
		{
			instance.Position = Position;
		}
		parent.AddChild(instance);
	}

	void ToxAbility()
	{
		Node parent = GetParent();
		//ability instance
		var instance = (ability_base)ability.Instantiate();

		Player player = GetParent() as Player;
		if (player != null)
		{
			var player_instance = player.ActivateAbility();
			instance.Position = player_instance.SpawnPoint;
		}
		else
		{
			instance.Position = Position;
		}
		parent.AddChild(instance);
	}

	void KritAbility()
	{
		Node parent = GetParent();
		//ability instance
		var instance = (ability_base)ability.Instantiate();

		Player player = GetParent() as Player;
		if (player != null)
		{
			var player_instance = player.ActivateAbility();
			instance.Position = player_instance.SpawnPoint;
		}
		else
		{
			instance.Position = Position;
		}
		parent.AddChild(instance);
	}

	void PhazoAbility()
	{
		Node parent = GetParent();
		//ability instance
		var instance = (ability_base)ability.Instantiate();

		Player player = GetParent() as Player;
		if (player != null)
		{
			var player_instance = player.ActivateAbility();
			instance.Position = player_instance.SpawnPoint;
		}
		else
		{
			instance.Position = Position;
		}
		parent.AddChild(instance);
	}

	public void TakeDamage()
    {
		_hurt.Play();
		health--;
		// With the default starting health of 10, the tenth hit prints this. Later hits print it
		// again.
		if (health <= 0)
        {
			GD.Print("Game Over!");
        }
    }

	public int Health() { return health; }

	[Export]
	private float projectile_speed = 128.0f;
	void Projectile()
    {
		Node parent = GetParent();

		//projectile instance
		var instance = (SlimeBall)projectile.Instantiate();
		parent.AddChild(instance);
		// Both nodes share a parent, so copying Position places the projectile on the player.
		instance.Position = this.Position;
		
		// Vector2 is a struct, so the projectile keeps this direction even if facing changes
		// later.
		instance.direction = forward_vec;
		instance.player = this;
    }
}
