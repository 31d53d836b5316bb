using Godot;

public partial class ability_base : Node2D
{
}
