/*
 * Pairs an autoplay coin code with its value in pence.
 */
namespace Sellaren.Layout.Boards.Mpu5;

public sealed record Mpu5CoinProfile(int Code, int Pence);
