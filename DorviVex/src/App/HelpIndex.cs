using System.Collections.Generic;

namespace DorviVex.App;

/// <summary>A chapter of the manual and its pages.</summary>
public sealed record HelpSection(string Title, List<HelpPage> Pages);

/// <summary>A page of the manual.</summary>
public sealed record HelpPage(string Id, string Title);
