namespace ZensaVio.Hangar;

/// <summary>One rule as the list shows it: A needs B ("needs"), or A and B are never on together ("not").</summary>
public sealed record RuleRow(string Kind, string A, string ATitle, string B, string BTitle);
