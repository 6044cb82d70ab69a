namespace DorviVex.Core;

/// <summary>
/// Everything the rest of the app knows about one connected (or simulated) board.
/// </summary>
public sealed class RobotState
{
  /// <summary>The display name.</summary>
  public string Name { get; init; } = "";
  public string Host { get; set; } = "";
  public int Port { get; set; }
  public bool Connected { get; set; }
  public int? Battery { get; set; }
  public bool? Fallen { get; set; }
  public string Mode { get; set; } = "";
  public string Busy { get; set; } = "";
  public string LastError { get; set; } = "";
  public DateTime LastSeen { get; set; }
  public bool Simulated { get; set; }
  public bool Idle { get; set; }
  public bool IdleArms { get; set; }
  public (int Left, int Right, int Head)? FromMark { get; set; }
  public bool KnowsMark { get; set; }
}
