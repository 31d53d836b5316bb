/*
 * Drives a wandering townsperson that switches between idle, moving, scared and dead states, walks
 * via a NavigationAgent2D and picks its animations from one of three character skins. _Process
 * counts time in the current state and picks the next state when a random cooldown runs out, while
 * _PhysicsProcess steers toward the agent's next path point. Infected NPCs that stay scared charge
 * and then throw slimeballs at the player. Kill and Cure end the NPC and turn off its collision,
 * and StartTargeting/StopTargeting pulse a shader outline.
 */
using Godot;
using System;

public partial class Npc : CharacterBody2D
{
    enum States { IDLE, MOVING, SCARED, DEAD }

    [Export] private States current_state = States.IDLE;
    [Export] private Vector2 move_direction;
    [Export] private float movement_speed_min = 100f;
	[Export] private float movement_speed_max = 200f;
	[Export] private float movement_speed = 150f;

    [Export] private float scared_multiplier = 1.5f;
	[Export] private float state_cooldown = 0;
	[Export] private float state_timer = 0;
    [Export] private Vector2 targ;
    [Export] private float death_time = 1.5f;
	[Export] public bool infected;
	[Export] public bool cured;

    private ShaderMaterial sMaterial;
	private Tween tween;
	private float outlineAlpha;
	AnimatedSprite2D sprite;

    public PlayerChar player;
	public Rid navmap_id;
	private NavigationAgent2D nav_agent;

	GpuParticles2D scared;
	GpuParticles2D blood;
	GpuParticles2D heal;
	GpuParticles2D goo;

    private string sick_walk = "_sick";
    private string walk = "_walk";
    private string sick_death = "_sick_death";
    private string death = "_death";
    private string scared_walk = "_scared_walk";

	[Export] private float throw_cooldown = 5f;
	[Export] private float throw_timer = 0;
	[Export] public PackedScene slimeball_scene;

    public void BecomeScared() {
        scared.Emitting = true;
        ChangeState(States.SCARED);
		if (infected) {
			GD.Print("Infected and scared!");
		}
    }

	public bool IsAlive() {
		return (current_state != States.DEAD);
	}

    /// <summary>
    /// Every call resets the state timer and draws a fresh cooldown of 3 to 7 seconds. A repeat
    /// SCARED call keeps the state and only raises speed. From 150 it goes to 225, then to 337.5,
    /// which is capped at 300 (three times the minimum).
    /// </summary>
    private void ChangeState(States new_state) {
        // Initialises new state
        state_timer = 0;
        state_cooldown = GD.RandRange(3, 7);
        if (current_state == States.SCARED && new_state == States.SCARED) {
            // Then must be in a jumpscare 
            movement_speed *= scared_multiplier;
            movement_speed = Math.Min(movement_speed, movement_speed_min * 3);
            return;
        }
        current_state = new_state;
        switch(current_state) {
            case States.IDLE:
                move_direction = new Vector2(0f, 0f);
                Velocity = new Vector2(0f, 0f);
                break;
            case States.MOVING:
                // The float modulo gives a speed in [100, 201) with the default bounds. For
                // example, Randi 1050 % 101 = 40, plus 100 is 140.
                movement_speed = (float)GD.Randi() % (movement_speed_max - movement_speed_min + 1) + movement_speed_min;
                targ = NavigationServer2D.MapGetRandomPoint(navmap_id, 1, false);
                UpdateTargetPosition(targ);
                break;
            case States.SCARED:
                movement_speed = movement_speed_min * scared_multiplier;
                break;
            case States.DEAD:
                move_direction = new Vector2(0f, 0f);
                Velocity = new Vector2(0f, 0f);
                break;
        }
    }

    public override void _Ready()
    {
        sMaterial = Material as ShaderMaterial;
		sprite = GetNode<AnimatedSprite2D>("AnimatedSprite2D");
		nav_agent = GetNode<NavigationAgent2D>("NavigationAgent2D");
		scared = GetNode<GpuParticles2D>("AnimatedSprite2D/VFX_Scared");
        blood = GetNode<GpuParticles2D>("AnimatedSprite2D/VFX_Blood");
        heal = GetNode<GpuParticles2D>("AnimatedSprite2D/VFX_Health");
        goo = GetNode<GpuParticles2D>("AnimatedSprite2D/VFX_GooCharge");
        //add any other characters in here with the same structure
        string character = "";
        // A value of 0 picks jester (1 in 10), 1 to 4 picks lord (4 in 10) and 5 to 9 picks dame
        // (5 in 10).
        int tmp = (int)(GD.Randi() % 10);
        if (tmp == 0){
            character = "jester";
        } else if (tmp < 5) {
            character = "lord";
        } else {
            character = "dame";
        }
        // Prefixing turns "_walk" into names like "dame_walk". This must run before any Play call.
        walk = character + walk;
        death = character + death;
        sick_walk = character + sick_walk;
        sick_death = character + sick_death;
        scared_walk = character + scared_walk;
    }

    public override void _Process(double delta)
    {
        state_timer += (float)delta;
        // movement controls
        if (current_state != States.DEAD) {
            // When the cooldown ends, an unscared NPC starts moving with a 1 in 3 chance and
            // otherwise idles. SCARED never ends here and only leaves through Kill or Cure.
            if (state_timer >= state_cooldown && current_state != States.SCARED) {
                if (GD.Randi() % 3 == 0) {
                    ChangeState(States.MOVING);
                } else {
                    ChangeState(States.IDLE);
                }
            } else if (current_state == States.SCARED && (state_timer >= state_cooldown || nav_agent.IsTargetReached())) {
				// A scared NPC keeps fleeing. It picks a new random point on arrival or every 0 to
				// 1 seconds.
				state_cooldown = (float)GD.RandRange(0.0, 1.0);
				state_timer = 0;
				targ = NavigationServer2D.MapGetRandomPoint(navmap_id, 1, true);
				UpdateTargetPosition(targ);
            }
        }
        // Throw time builds only while scared. The goo charge shows at 5 seconds and the ball
        // flies at 6 seconds, after which the timer restarts.
        if (current_state == States.SCARED) {
            throw_timer += (float)delta;
        }
        if (infected && throw_timer >= throw_cooldown) {
            goo.Emitting = true;
            if (throw_timer >= throw_cooldown + 1) {
                SlimeBall slimeball = slimeball_scene.Instantiate<SlimeBall>();
                GetTree().CurrentScene.AddChild(slimeball);
                slimeball.Position = Position;
                // The player must be set before this runs, because the ball is aimed at the
                // player's position at the moment it is thrown.
                slimeball.direction = (player.Position - Position).Normalized();
                slimeball.player = player;
                throw_timer = 0;
                GD.Print("Threw ball!");
            }
        }
        // The tween animates outlineAlpha, and this copies it to the shader each frame once
        // targeting has started.
        if (tween != null) {
            sprite.SetInstanceShaderParameter("line_alpha", outlineAlpha);
        }
        // A velocity of exactly zero keeps the last facing.
        if (Velocity.X > 0f) {
            sprite.FlipH = true;
        } else if (Velocity.X < 0f) {
            sprite.FlipH = false;
        }
        if (current_state != States.DEAD) {
            // The sick walk takes priority over the scared walk whenever the player's mask is on.
            if (player.MaskOn() && infected) {
                sprite.Play(sick_walk);
            } else if (current_state == States.SCARED) {
                sprite.Play(scared_walk);
            } else {
                sprite.Play(walk);
            }
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        if (current_state == States.MOVING || current_state == States.SCARED) {
            // A moving NPC goes idle on arrival, while a scared one keeps steering. IDLE and DEAD
            // get no new velocity here because ChangeState already zeroed it.
            if (nav_agent.IsTargetReached() && current_state != States.SCARED) {
                ChangeState(States.IDLE);
            } else {
                Vector2 currLoc = GlobalTransform.Origin;
                Vector2 next_loc = nav_agent.GetNextPathPosition();
                var new_velocity = (next_loc - currLoc).Normalized() * movement_speed;
                Velocity = new_velocity;
            }
        }
        MoveAndSlide();
    } 

    /// <summary>
    /// Disabling both shapes lets other bodies pass over the corpse, and ZIndex -1 draws it beneath
    /// them.
    /// </summary>
    public void Kill() {
        ChangeState(States.DEAD);
        blood.Emitting = true;
        sprite.Play(death);
        sprite.ZIndex = -1;
        GetNode<CollisionShape2D>("BodyArea/BodyShape").Disabled = true;
        GetNode<CollisionShape2D>("FeetShape").Disabled = true;
    }

    public void Cure() {
        ChangeState(States.DEAD);
        heal.Emitting = true;
        infected = false;
        cured = true;
        sprite.Play(sick_death);
        sprite.ZIndex = -1;
        GetNode<CollisionShape2D>("BodyArea/BodyShape").Disabled = true;
        GetNode<CollisionShape2D>("FeetShape").Disabled = true;
        // This assumes the parent is a Manager and lowers its infected count by one per cure.
        GetParent<Manager>().infectnpc--;
    }

    public void StartTargeting() {
        // SetLoops(0) repeats forever, fading the outline from 1 to 0.3 and back every 1.5
        // seconds.
        tween = CreateTween().SetLoops(0);
        outlineAlpha = 1;
        tween.TweenProperty(this, "outlineAlpha", 0.3f, 0.75f);
        tween.TweenProperty(this, "outlineAlpha", 1f, 0.75f);
    }

    /// <summary>
    /// This needs StartTargeting to have run first, since tween is used without a check. The alpha
    /// of 0 keeps being copied to the shader afterward because tween stays non-null.
    /// </summary>
    public void StopTargeting() {
        tween.Kill();
        outlineAlpha = 0;
    }

    private void UpdateTargetPosition(Vector2 target) {
        nav_agent.TargetPosition = target;
    }
}
