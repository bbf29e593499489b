/*
 * Holds one coin setting as a positional record: a line number and a value in pence.
 */
using System.Text.Json;
using Sellaren.Layout.Bundles;

namespace Sellaren.Layout.Boards.M1ab;

public sealed record M1abCoinProfile(int Line, int Pence);
