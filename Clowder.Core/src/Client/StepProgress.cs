namespace Clowder.Core.Client;

/// <summary>One step of a client install or update together with its progress.</summary>
/// <param name="IsBytes">True when Done and Total are byte counts.</param>
public sealed record StepProgress(
  int Step,
  int StepCount,
  string Title,
  string Detail,
  long Done,
  long Total,
  double BytesPerSecond,
  bool Indeterminate,
  bool IsBytes = false);
