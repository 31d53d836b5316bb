using Godot;

public partial class SlimeBall : Area2D
{
	/// <summary>
	/// Degrees keep growing without wrapping, adding 100 each second.
	/// </summary>
	double rotation = 0;
	double rotation_rate = 100;
	public Vector2 direction;
	public PlayerChar player;

	Sprite2D sprite;

	[Export]
	float movement_speed = 200;
	float life_time = 0;

	// Called when the node enters the scene tree for the first time.
	public override void _Ready()
	{
		sprite = GetNode<Sprite2D>("Sprite2D");

		BodyEntered += OnBodyEntered;

	}

	// Called every frame. 'delta' is the elapsed time since the previous frame.
	public override void _Process(double delta)
	{
		// Add rotation
		rotation += rotation_rate*delta;
		RotationDegrees = (float)rotation;
		Vector2 movement = direction * movement_speed * (float)delta;
		Position += movement;

		life_time += (float)delta;
		// Freed after five seconds of summed frame time, even if nothing was hit.
		if (life_time >= 5)
		{
			QueueFree();
		}
	}

	void OnBodyEntered(Node2D body)
	{
		GD.Print(body.Name);
		if (body is PlayerChar)
		{
			GD.Print("Hit Player!");
			((PlayerChar)body).TakeDamage();
		}

		// Freed on touching any body, not only a PlayerChar.
		QueueFree();
	}

}
