public partial class ability_slime : ability_base
{
	public bool active = false;

	/// <summary>
	/// Only sets active to true; calling it again changes nothing.
	/// </summary>
	public void activateAbility()
	{
		active = true;
	}
}
