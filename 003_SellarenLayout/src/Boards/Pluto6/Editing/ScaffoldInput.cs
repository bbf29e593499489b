/*
 * Holds an input value together with its caption, both as strings.
 */
namespace Sellaren.Layout.Boards.Pluto6.Editing;

public sealed record ScaffoldInput(string Input, string Caption);
