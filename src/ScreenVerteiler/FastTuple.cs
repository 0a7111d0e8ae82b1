namespace Melnevan.ScreenVerteiler;

/// <summary>
/// Five values kept together, with public properties so the report serializer writes them.
/// </summary>
internal sealed record FastTuple<T1, T2, T3, T4, T5>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5);
