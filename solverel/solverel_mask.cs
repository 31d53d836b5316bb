using Godot;
using System.Collections.Generic;

/// <summary>
/// The mask manager: the masks held, the one worn, and the health it keeps for the player.
/// </summary>
public partial class solverel_mask : Node
{
	public static solverel_mask instance;
	public static List<Mask> _masks = new List<Mask>();
	public static int _selected = 0;

	public bool in_menu = false;

	[Export]
	Mask[] masks;
	[Export]
	Node2D outline;
	[Export]
	int health = 10;

	public override void _Ready()
	{
		_masks = new List<Mask>(masks);
		_selected = 0;
		outline.Hide();
		instance = this;
	}

	public void IncreaseMask()
	{
		if (_masks.Count > 0)
			_selected = (_selected + 1) % _masks.Count;
	}

	public void DecreaseMask()
	{
		if (_masks.Count > 0)
			_selected = (_selected + _masks.Count - 1) % _masks.Count;
	}

	// Shows the ability's outline; the worn mask's ability can be used only when a mask is held.
	public bool ActivateAbility()
	{
		outline.Visible = _masks.Count > 0;
		return outline.Visible;
	}

	public void StopOutline()
	{
		outline.Hide();
	}

	public int keepMask()
	{
		return health;
	}
}
