/// <summary>
/// Six masks; solverel_mask keeps a list of them and tracks which one is selected.
/// </summary>
public enum Mask
{
	SLIME,
	JUMB,
	KAZZOUREET,
	TOX,
	KRIT,
	PHAZO
}
