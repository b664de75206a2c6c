/*
 * Holds match settings and picks the opponent's CPU profile.
 */
namespace MartianMortars;
using MartianMortars.Game;
public sealed record GameMode(int? Rival = null, bool TwoPlayer = false)
{
	/// <summary>
	/// A rival index selects that campaign rival's profile; otherwise Normal applies.
	/// </summary>
	public CpuProfile Cpu => Rival is int i ? Campaign.Rivals[i].Profile : CpuProfile.Normal;
}
