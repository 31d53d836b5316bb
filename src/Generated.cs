// What Godot's source generators would make for these scripts, written by hand.
public partial class PlayerChar
{
	public class SignalName
	{
		public const string RetryPressed = "RetryPressed";
	}
}
