using Godot;

public partial class Player : Node2D
{
	/// <summary>
	/// Where an ability appears, in the Player's own coordinates.
	/// </summary>
	[Export]
	public Vector2 SpawnPoint;

	public Player ActivateAbility()
	{
		return this;
	}
}
