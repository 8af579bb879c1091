namespace WelneRix.Live;

/// <summary>One line of ATC chatter.</summary>
public record AtcLine(System.DateTime At, string From, string Text, string Kind);
