namespace LorneRo.Models;

public static class TargetIconDefaults
{
	public static TargetIcon ForNodeType(NodeType nodeType) => nodeType switch
	{
		NodeType.HyperVCluster or NodeType.ProxmoxVECluster => TargetIcon.Cluster,
		NodeType.Firewall => TargetIcon.Firewall,
		NodeType.NetworkSwitch => TargetIcon.NetworkSwitch,
		NodeType.San => TargetIcon.Storage,
		NodeType.VoipServer => TargetIcon.Voip,
		NodeType.Website => TargetIcon.Website,
		NodeType.Application => TargetIcon.Application,
		_ => TargetIcon.Server
	};

	/// <summary>
	/// Matches by enum name; a HostType name absent from NodeType becomes Generic and so gets the
	/// Server icon.
	/// </summary>
	public static TargetIcon ForHostType(HostType hostType)
		=> ForNodeType(Enum.TryParse<NodeType>(hostType.ToString(), out var nodeType) ? nodeType : NodeType.Generic);
}
