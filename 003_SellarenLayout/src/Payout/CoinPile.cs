using System;
using System.Collections.Generic;

namespace Sellaren.Layout.Payout;

// The physics of the coin payout animation: flat logomark coins that drop into the chute
// and collect as a heap at its base.
//
// Advance(dt) runs a fixed-step solve — 120 Hz substeps, pairwise coin contacts with
// restitution and position correction, plus container walls and floor — so a run can be
// replayed step for step with no clock, draw surface, or randomness beyond a seeded
// generator. The host reads Coins, Pending and CoinDiameter and paints; it changes the
// simulation only through Drop, Resize, Reset and TryClear.
//
// Units: logical pixels, degrees for angles; Y grows downward, gravity is +Y. Width and
// height arrive through the constructor and Resize, never from a surface.
public sealed class CoinPile
{
    // One physics tick, in seconds. Fixed — frame-rate independence and replayability.
    public const double StepSeconds = 1.0 / 120.0;

    // Virtual floor = the animation height minus this margin (logical px). The coin rests
    // ON this line, not on the canvas edge.
    public const double FloorMargin = 6.0;

    // Heap capacity: a coin released while the heap already holds this many is dropped.
    public const int MaxCoins = 48;

    // Clamp for a DERIVED coin diameter (used when the host passes 0 or a non-finite
    // diameter). An explicit diameter is never clamped by these.
    public const double MinDerivedDiameter = 24.0;
    public const double MaxDerivedDiameter = 60.0;

    // Physics constants.
    private const double Gravity = 2160.0;          // px/s², on VelocityY.
    private const double AirDamping = 0.994;        // Per-step velocity multiplier.
    private const double Restitution = 0.20;        // Floor and coin-coin rebound.
    private const double WallRestitution = 0.35;    // Side wall rebound.
    private const double FloorFriction = 0.72;      // Per-step horizontal damping on the floor.
    private const double Grip = 0.65;               // Share of the tangential speed exchanged
                                                    // between two touching coins.
    private const double CollideFraction = 0.68;    // Centre distance a coin-coin pair is pushed
                                                    // out to (× combined radii).

    // Gap kept between a coin and each side wall (logical px), on top of its radius.
    private const double WallPadding = 2.0;

    // Settle detection: a coin is settled once it has moved less than SettleDrift logical px
    // (taxicab distance) on SettleSteps consecutive steps.
    private const double SettleDrift = 0.3;
    private const int SettleSteps = 12;             // 100 ms of calm at 120 Hz.

    // Coin-coin solver passes per step.
    private const int SolverIterations = 3;

    // Queue release: one held coin enters the chute every ReleaseSteps ticks (~66.7 ms);
    // MaxPending bounds a surge.
    private const int ReleaseSteps = 8;
    private const int MaxPending = 64;

    // A single Advance call never replays more than this many seconds, so a huge elapsed
    // time (debugger pause, stall) cannot freeze the host.
    private const double MaxCatchUpSeconds = 0.1;

    // Spin dynamics.
    private const double SpawnSpin = 540.0;           // °/s: spawn spin spread, ±.
    private const double SpinDampingPerStep = 0.985;  // Per-step multiplier while unsettled.
    private const double SpinPerSlide = 0.35;         // Share of a sliding speed turned into spin.
    private const double SpinFriction = 0.8;          // Spin kept on a wall or floor contact.
    private const double ContactSpinDamping = 0.97;   // Spin kept on a coin-coin contact.
    private const double SettledSpinBrake = 0.8367;   // Per-step multiplier once settled.
    private const double RestSpin = 1.0;              // °/s: a settled coin's spin below this is zero.

    // Fall finish: the coin fades over this many of its own diameters above the bottom edge,
    // then is removed.
    private const double FadeSpanDiameters = 1.4;

    private readonly PayoutChuteFinish _finish;
    private readonly int _faceCount;
    private double _width;
    private double _height;
    private double _coinRadius;

    private double _accumulator;
    private uint _random;          // Deterministic xorshift32 state — never any other source.
    private int _sinceRelease;

    private readonly List<CoinBody> _coins = new();
    private readonly Queue<int> _pending = new();

    // width/height: the surface's logical size in px. coinDiameter: the full mark size; 0
    // derives 0.28 × the smaller dimension, clamped. seed: zero maps to one. finish picks
    // the lifecycle: Vault uses the fall-and-fade finish, the others pile up on the floor.
    public CoinPile(double width, double height, double coinDiameter, int seed = 1,
                    PayoutChuteFinish finish = PayoutChuteFinish.Pile, int faceCount = 1)
    {
        // xorshift32 stays at zero forever from a zero state, so a zero seed maps to one.
        _random = (uint)(seed == 0 ? 1 : seed);
        _finish = finish;
        // At least one face, so the face-index modulo in Release never divides by zero.
        _faceCount = Math.Max(1, faceCount);
        Resize(width, height, coinDiameter);
    }

    public IReadOnlyList<CoinBody> Coins => _coins;

    // Queued coins not yet released into the chute.
    public int Pending => _pending.Count;

    // Read back after Resize for the derive-when-zero convention.
    public double CoinDiameter => _coinRadius * 2.0;

    // True once a Pile drop has completed AND every coin is at rest: queue empty, at least
    // one coin in the heap, every coin settled. A host waits for THIS before running
    // TryClear.
    public bool IsSettled =>
        _finish == PayoutChuteFinish.Pile && _coins.Count > 0 && _pending.Count == 0 && AllCoinsSettled;

    // Clears a settled heap (see Reset). Returns false, and clears nothing, while the heap
    // is not settled.
    public bool TryClear()
    {
        // Always false for the Vault and Scatter finishes, so TryClear never clears those runs.
        if (!IsSettled)
        {
            return false;
        }

        Reset();
        return true;
    }

    private bool AllCoinsSettled
    {
        get
        {
            foreach (var coin in _coins)
            {
                if (!coin.Settled)
                {
                    return false;
                }
            }

            return true;
        }
    }

    // The virtual floor's y (logical px): the animation height minus the margin.
    private double FloorY => _height - FloorMargin;

    // Rebinds width/height, resolves the diameter by the derive-when-zero convention, and
    // wakes every coin's settle state. Positions are never re-scaled.
    public void Resize(double width, double height, double coinDiameter)
    {
        _width = double.IsFinite(width) && width > 0 ? width : 1.0;
        _height = double.IsFinite(height) && height > 0 ? height : 1.0;
        _coinRadius = ResolveRadius(coinDiameter);

        foreach (var coin in _coins)
        {
            // Woken coins re-settle against the new floor and walls instead of staying frozen
            // where the old bounds left them.
            coin.Settled = false;
            coin.CalmSteps = 0;
        }
    }

    // Queues `count` coins of the given kind for release, up to MaxPending queued coins.
    public void Drop(int count, int kind = 0)
    {
        // A count of zero or less queues nothing. Coins beyond MaxPending are discarded without
        // notice.
        for (var i = 0; i < count && _pending.Count < MaxPending; i++)
        {
            _pending.Enqueue(kind);
        }
    }

    // Runs as many fixed steps as the elapsed time covers and returns how many ran.
    public int Advance(double elapsedSeconds)
    {
        // No work to do outside finite positive time or while idle: reset the accumulator
        // so idle time never replays as a catch-up burst later.
        if (!double.IsFinite(elapsedSeconds) || elapsedSeconds <= 0 || IsIdle)
        {
            _accumulator = 0;
            return 0;
        }

        // Capped at 0.1 s, so one call runs at most about 12 steps. A leftover under one step
        // carries over to the next call.
        _accumulator = Math.Min(_accumulator + elapsedSeconds, MaxCatchUpSeconds);

        var steps = 0;
        while (_accumulator >= StepSeconds)
        {
            _accumulator -= StepSeconds;
            Step();
            steps++;
        }

        return steps;
    }

    // Empty heap, empty queue, zeroed accumulator — width, height and diameter kept; the
    // random sequence continues.
    public void Reset()
    {
        _coins.Clear();
        _pending.Clear();
        _sinceRelease = 0;
        _accumulator = 0;
    }

    // Nothing left to simulate. A Vault coin only ends by leaving the chute, so that finish
    // is idle once no coin is left; the others are idle once every coin has settled with no
    // spin left.
    private bool IsIdle =>
        _finish == PayoutChuteFinish.Vault
            ? _pending.Count == 0 && _coins.Count == 0
            : _pending.Count == 0 && (_coins.Count == 0 || AllCoinsAtRest);

    private bool AllCoinsAtRest
    {
        get
        {
            foreach (var body in _coins)
            {
                // Being settled is not enough: a settled coin keeps stepping until the brake has
                // taken its spin to zero.
                if (!body.Settled || body.Spin != 0.0)
                {
                    return false;
                }
            }

            return true;
        }
    }

    // Explicit diameter > 0 wins (capped at the width), otherwise 0.28 × the smaller
    // dimension, clamped to the derived range. The radius is never below 2 px.
    private double ResolveRadius(double coinDiameter)
    {
        var diameter = double.IsFinite(coinDiameter) && coinDiameter > 0
            ? coinDiameter
            : Math.Clamp(Math.Min(_width, _height) * 0.28, MinDerivedDiameter, MaxDerivedDiameter);
        // An explicit diameter is capped at the width. For example, width 30 and diameter 80 give
        // radius 15. A derived diameter on a 300×200 surface is 0.28 × 200 = 56.
        return Math.Max(2.0, Math.Min(diameter, _width) / 2.0);
    }

    // One tick: releases a queued coin first, then integrates, solves contacts and settles.
    private void Step()
    {
        Release();

        // Vault coins never reach Integrate, Solve or Settle, so they meet no walls or contacts
        // and are never marked settled.
        if (_finish == PayoutChuteFinish.Vault)
        {
            // Fall-finish coin: no floor, no heap — its own gravity, then fade and remove.
            Fall();
            return;
        }

        Integrate();

        for (var pass = 0; pass < SolverIterations; pass++)
        {
            Solve();
        }

        Settle();
    }

    // Fall finish: gravity and spin without walls, floor or contacts. The coin fades over
    // its last FadeSpanDiameters diameters above the bottom edge and is removed at the edge
    // or once faded out.
    private void Fall()
    {
        // The 1 px minimum keeps the division below finite. For example, radius 20 gives a span of
        // 56 px; at height 400, fading starts at y = 344.
        var span = Math.Max(1.0, _coinRadius * 2.0 * FadeSpanDiameters);
        var fadeStartY = _height - span;

        // Descending, so a RemoveAt mid-loop never shifts an index not yet visited.
        for (var i = _coins.Count - 1; i >= 0; i--)
        {
            var coin = _coins[i];

            coin.VelocityY += Gravity * StepSeconds;
            coin.X += coin.VelocityX * StepSeconds;
            coin.Y += coin.VelocityY * StepSeconds;
            coin.Angle += coin.Spin * StepSeconds;
            coin.Spin *= SpinDampingPerStep;

            if (coin.Y > fadeStartY)
            {
                coin.Alpha = Math.Max(0.0, 1.0 - (coin.Y - fadeStartY) / span);
            }

            // With that 56 px span, alpha reaches 0.02 about 1 px above the bottom edge, so most
            // coins go by fading out first.
            if (coin.Y >= _height || coin.Alpha <= 0.02)
            {
                _coins.RemoveAt(i);
            }
        }
    }

    // Takes one queued coin every ReleaseSteps ticks. If the heap is already at MaxCoins the
    // dequeued coin is dropped.
    private void Release()
    {
        _sinceRelease++;
        // The counter keeps climbing while the queue is empty. A drop after a pause releases its
        // first coin on the next step, but after Reset it waits a full ReleaseSteps.
        if (_pending.Count == 0 || _sinceRelease < ReleaseSteps)
        {
            return;
        }

        _sinceRelease = 0;
        var kind = _pending.Dequeue();
        // The coin is already dequeued, so a full heap still drains Pending and IsSettled can
        // still become true.
        if (_coins.Count >= MaxCoins)
        {
            return;
        }

        // Spawn just above the top edge within half a radius of the centre line, with a
        // seeded sideways drift, downward speed, face, angle and ±SpawnSpin spin.
        var startRange = _coinRadius * 0.5;
        _coins.Add(new CoinBody(
            _width / 2.0 + NextSigned() * startRange,
            -_coinRadius,
            NextSigned() * 42.0,
            72.0 + NextUnit() * 60.0,
            _coinRadius,
            kind,
            (int)(NextUnit() * _faceCount) % _faceCount,
            NextUnit() * 360.0,
            NextSigned() * SpawnSpin));
    }

    // Integrates each coin: gravity, air damping, position and angle, spin decay (braked to
    // a stop once settled), then the side walls and the virtual floor.
    private void Integrate()
    {
        foreach (var coin in _coins)
        {
            var wallLeft = WallPadding + coin.Radius;
            var wallRight = _width - WallPadding - coin.Radius;
            if (wallLeft > wallRight)
            {
                // The walls collapse when the width is under 2 × (radius + padding). For example,
                // width 30 and radius 15 give left 17 and right 13, both moved to 15.
                wallLeft = wallRight = _width / 2.0; // degenerate-width safety
            }
            var floorCentre = FloorY - coin.Radius;

            coin.VelocityY += Gravity * StepSeconds;
            coin.VelocityX *= AirDamping;
            coin.VelocityY *= AirDamping;
            coin.X += coin.VelocityX * StepSeconds;
            coin.Y += coin.VelocityY * StepSeconds;
            coin.Angle += coin.Spin * StepSeconds;

            // Once settled, the spin brakes fast: 0.8367^12 ≈ 0.12, so about 12% is left after 100
            // ms.
            coin.Spin *= coin.Settled ? SettledSpinBrake : SpinDampingPerStep;
            if (coin.Settled && Math.Abs(coin.Spin) < RestSpin)
            {
                coin.Spin = 0.0;
            }

            if (coin.X < wallLeft)
            {
                coin.X = wallLeft;
                Rub(coin, coin.VelocityY);
                coin.VelocityX = -coin.VelocityX * WallRestitution;
            }
            else if (coin.X > wallRight)
            {
                coin.X = wallRight;
                Rub(coin, -coin.VelocityY);
                coin.VelocityX = -coin.VelocityX * WallRestitution;
            }

            if (coin.Y > floorCentre)
            {
                coin.Y = floorCentre;
                // Only a downward speed is reflected, so a coin pushed into the floor while rising
                // keeps its upward motion.
                if (coin.VelocityY > 0.0) { coin.VelocityY = -coin.VelocityY * Restitution; }
                Rub(coin, coin.VelocityX);
                coin.VelocityX *= FloorFriction;
            }
        }
    }

    // Feeds part of a wall or floor slide into the coin's spin; a settled coin is left alone.
    private static void Rub(CoinBody coin, double slip)
    {
        if (coin.Settled)
        {
            return;
        }

        // This converts slide speed in px/s to °/s. For example, slip 100 at radius 20 adds 100 ×
        // 0.35 × 57.3 / 20 ≈ 100 °/s to 80% of the old spin.
        coin.Spin = coin.Spin * SpinFriction + slip * SpinPerSlide * (180.0 / Math.PI) / coin.Radius;
    }

    // Coin-coin solve over every pair.
    private void Solve()
    {
        for (var i = 0; i < _coins.Count; i++)
        {
            for (var j = i + 1; j < _coins.Count; j++)
            {
                Collide(_coins[i], _coins[j]);
            }
        }
    }

    // Sequential impulse with positional correction: an overlapping pair is pushed back out
    // along its centre line and, when approaching, given a normal impulse with restitution
    // plus a tangential grip impulse that also turns both coins.
    private static void Collide(CoinBody a, CoinBody b)
    {
        // A contact turns the coin it touches; a settled coin does not turn.
        void Turn(CoinBody body, double spin)
        {
            if (body.Settled)
            {
                return;
            }

            // gripSpin arrives without the radius factor, so each coin divides by its own radius
            // here.
            body.Spin = body.Spin * ContactSpinDamping + spin / body.Radius;
        }

        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var dist = Math.Sqrt(dx * dx + dy * dy);

        // For coincident centres, an arbitrary +X normal avoids dividing by zero and pushes the
        // pair apart sideways.
        if (dist < 0.0001)
        {
            dx = 0.0001;
            dy = 0.0;
            dist = dx;
        }

        // Coins may overlap visually. Two radius-20 coins are only pushed out to 27.2 px apart,
        // not 40.
        var minDist = (a.Radius + b.Radius) * CollideFraction;
        var overlap = minDist - dist;

        if (overlap <= 0.0)
        {
            return;
        }

        var nx = dx / dist;
        var ny = dy / dist;

        // Positional correction, half each way.
        a.X -= nx * overlap / 2.0;
        a.Y -= ny * overlap / 2.0;
        b.X += nx * overlap / 2.0;
        b.Y += ny * overlap / 2.0;

        var relVx = b.VelocityX - a.VelocityX;
        var relVy = b.VelocityY - a.VelocityY;
        var relAlongNormal = relVx * nx + relVy * ny;

        // Already separating along the centre line: leave the velocities alone.
        if (relAlongNormal >= 0.0)
        {
            return;
        }

        // Normal impulse with restitution, shared equally.
        var j = -(1.0 + Restitution) * relAlongNormal / 2.0;
        a.VelocityX -= j * nx;
        a.VelocityY -= j * ny;
        b.VelocityX += j * nx;
        b.VelocityY += j * ny;

        // Tangential grip impulse (perpendicular to the centre line), shared equally.
        var tx = -ny;
        var ty = nx;
        var relAlongTangent = relVx * tx + relVy * ty;
        // Each coin takes half, which cuts the relative tangential speed to 35% of what it was.
        var gripShare = relAlongTangent * Grip * 0.5;
        a.VelocityX += gripShare * tx;
        a.VelocityY += gripShare * ty;
        b.VelocityX -= gripShare * tx;
        b.VelocityY -= gripShare * ty;

        var gripSpin = relAlongTangent * Grip * SpinPerSlide * (180.0 / Math.PI);
        Turn(a, gripSpin);
        Turn(b, gripSpin);
    }

    // Marks a coin settled once it has stayed within SettleDrift for SettleSteps steps.
    private void Settle()
    {
        foreach (var coin in _coins)
        {
            if (coin.Settled)
            {
                continue;
            }

            // Previous positions only advance while unsettled. A settled coin is never re-checked
            // until Resize wakes it.
            var drift = Math.Abs(coin.X - coin.PreviousX) + Math.Abs(coin.Y - coin.PreviousY);
            coin.PreviousX = coin.X;
            coin.PreviousY = coin.Y;
            // One step of drift at or above SettleDrift restarts the count from zero.
            coin.CalmSteps = drift < SettleDrift ? coin.CalmSteps + 1 : 0;
            if (coin.CalmSteps >= SettleSteps)
            {
                coin.Settled = true;
            }
        }
    }

    // xorshift32; returns a value in [0, 1) from the top 24 bits.
    private double NextUnit()
    {
        _random ^= _random << 13;
        _random ^= _random >> 17;
        _random ^= _random << 5;
        // The top 24 bits divided by 2^24 give a value in [0, 1).
        return (_random >> 8) / 16777216.0;
    }

    // A value in [-1, 1).
    private double NextSigned() => NextUnit() * 2.0 - 1.0;
}
