using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Sellaren.Layout;
using Sellaren.Layout.Payout;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// The coins that land in the payout tray.
///
/// On each frame, the hopper readings since the last frame drop coins into a pile, one for each
/// coin paid. The pile is then drawn from the embedded coin artwork.
///
/// Each chute keeps its own pile, keyed by the element id, so a cabinet with several chutes keeps
/// each tray's coins apart.
/// </summary>
internal sealed class PayoutChutePainter : IElementPainter
{
    /// <summary>
    /// The full resource name is this prefix, then the key, then ".png".
    /// </summary>
    private const string ResourcePrefix = "Sellaren.Cabinet.Render.Coins.";

    // Even faces show heads; odd faces pick one of the reverses.
    private const string PoundHeads = "pound-heads";

    /// <summary>
    /// With 8 faces, pound faces 0, 2, 4 and 6 show heads, and faces 1, 3, 5 and 7 map to each of
    /// the four reverses once.
    /// </summary>
    private const int FaceCount = 8;

    private const int PoundKind = 0;

    private const int TokenKind = 1;

    /// <summary>
    /// The fraction of the sprite's width that the coin's disc covers. A radius of 12 at scale 1
    /// gives 24 / 0.765625 = 31.35, so the sprite is 31 px.
    /// </summary>
    private const double FaceFraction = 0.765625;

    private const double FaceCentreX = 0.498046875;

    private const double FaceCentreY = 0.469375;

    private const double FaceRadiusX = 0.380859375;

    private const double FaceRadiusY = 0.310546875;

    /// <summary>
    /// Equals FaceRadiusY / FaceRadiusX (0.3105 / 0.3809). The 1.226415 scale in Coin is its
    /// reciprocal, so the two must change together.
    /// </summary>
    private const double FaceSquash = 0.8153846153846154;

    private static readonly string[] PoundReverses = [ "pound-arms", "pound-arms-worn", "pound-leek", "pound-shield" ];

    private static readonly string[] TokenFaces = [ "token-eurocoin", "token-bellfruit" ];

    private sealed class Tray
    {
        public Tray(CoinPile pile)
        {
            Pile = pile;
            // A value of -1 means no reading has been taken yet. Feed treats it as the first
            // frame.
            PreviousPound = -1;
            PreviousToken = -1;
            LastUs = -1;
        }

        public CoinPile Pile { get; }

        public long PreviousPound { get; set; }

        public long PreviousToken { get; set; }

        public long LastUs { get; set; }
    }

    private readonly RenderContext _context;

    private readonly Dictionary<string, Tray> _trays;

    public PayoutChutePainter(RenderContext context)
    {
        _context = context;
        _trays = [];
    }

    public void Paint(Image<Rgba32> canvas, LayoutElement element, CabinetFrame frame)
    {
        if (element is not PayoutChuteElement chute)
        {
            return;
        }

        if (!_trays.TryGetValue(chute.Id, out var tray))
        {
            tray = new Tray(new CoinPile(
                Math.Max(1, chute.Width), Math.Max(1, chute.Height),
                chute.CoinDiameter, SeedFor(chute.Id), chute.Finish, FaceCount));
            _trays[chute.Id] = tray;
        }

        Feed(tray, chute, frame);

        var box = _context.Box(chute);
        if (chute.ShowTray && chute.Finish == PayoutChuteFinish.Chute)
        {
            Catch(canvas, chute, box);
        }

        // Coins are drawn top to bottom so lower coins cover higher ones. Truncating to whole rows
        // lets coins in the same row keep the pile's order, because OrderBy is stable.
        var coins = tray.Pile.Coins.OrderBy(coin => (int)coin.Y).ToList();
        if (coins.Count == 0)
        {
            return;
        }

        RenderDraw.Layer(canvas, box, 1f, (layer, local) =>
        {
            foreach (var coin in coins)
            {
                Coin(layer, chute, coin);
            }
        });
    }

    /// <summary>
    /// Reads the hopper totals for this chute. Coins worth a pound or more are counted apart from
    /// smaller tokens, and each coin paid since the last frame drops one into the pile. A fall in
    /// either total clears the tray.
    /// </summary>
    private void Feed(Tray tray, PayoutChuteElement chute, CabinetFrame frame)
    {
        // Per-board readings come from the platform when one is present, otherwise from the frame.
        var readings = _context.Platform?.PayoutsFor(frame, chute.BoardIndex) ?? frame.Payouts;
        long pound = readings.Where(p => p.PencePerCoin >= 100).Sum(p => p.CoinsPaid);
        long token = readings.Where(p => p.PencePerCoin < 100).Sum(p => p.CoinsPaid);

        // The pile runs on the emulated clock, so it stands still while the emulation is paused.
        long us = frame.EmulatedUs;
        // The first frame advances by nothing. A clock that has gone backwards is held at 0
        // instead of running the pile in reverse.
        double seconds = tray.LastUs < 0 ? 0 : Math.Max(0, (us - tray.LastUs) / 1_000_000.0);
        tray.LastUs = us;
        // The first reading only records a baseline, so coins paid before this chute was first
        // drawn do not all pour in at once.
        if (tray.PreviousPound < 0)
        {
            tray.PreviousPound = pound;
            tray.PreviousToken = token;
            return;
        }

        // A total that falls means the counters were reset, so the tray is emptied. The pile still
        // advances afterwards.
        if (pound < tray.PreviousPound || token < tray.PreviousToken)
        {
            tray.Pile.Reset();
        }
        else
        {
            if (pound > tray.PreviousPound)
            {
                // A very large jump is capped at int.MaxValue coins.
                tray.Pile.Drop((int)Math.Min(pound - tray.PreviousPound, int.MaxValue), PoundKind);
            }

            if (token > tray.PreviousToken)
            {
                tray.Pile.Drop((int)Math.Min(token - tray.PreviousToken, int.MaxValue), TokenKind);
            }
        }

        tray.PreviousPound = pound;
        tray.PreviousToken = token;
        tray.Pile.Advance(seconds);
    }

    private void Catch(Image<Rgba32> canvas, PayoutChuteElement chute, RectangleF box)
    {
        // The tray is 28% of the chute height, limited to 12-40 units. A chute 100 units tall
        // gives a 28-unit tray.
        float height = _context.Px(Math.Clamp(chute.Height * 0.28, 12, 40));
        var tray = new RectangleF(box.X, box.Bottom - height, box.Width, height);
        RenderDraw.Fill(
            canvas,
            RenderDraw.RoundedRect(tray, _context.Px(8)),
            RenderColour.Parse(chute.TrayColour, new Rgba32(16, 16, 16, 85)));
        // Edges are drawn on the left, right and bottom only, so the tray is open at the top.
        var edge = new Rgba32(128, 128, 128, 128);
        float thickness = _context.Px(2);
        RenderDraw.Fill(canvas, RenderDraw.Rect(new RectangleF(tray.X, tray.Y, thickness, tray.Height)), edge);
        RenderDraw.Fill(canvas, RenderDraw.Rect(new RectangleF(tray.Right - thickness, tray.Y, thickness, tray.Height)), edge);
        RenderDraw.Fill(canvas, RenderDraw.Rect(new RectangleF(tray.X, tray.Bottom - thickness, tray.Width, thickness)), edge);
    }

    /// <summary>
    /// One coin: the whole disc first, then its face on top, turned by the coin's angle.
    /// </summary>
    private void Coin(Image<Rgba32> layer, PayoutChuteElement chute, CoinBody coin)
    {
        string key = coin.Kind == TokenKind
            ? TokenFaces[coin.Face % TokenFaces.Length]
            : coin.Face % 2 == 0
                ? PoundHeads
                : PoundReverses[(coin.Face / 2) % PoundReverses.Length];
        // Never smaller than 2 px.
        int size = Math.Max(2, (int)Math.Round(coin.Radius * 2 / FaceFraction * _context.Scale));
        var disc = Sprite(key, chute, size, face: false);
        if (disc is null)
        {
            return;
        }

        // Coin X and Y are the centre in layout units. Half the sprite is taken off to reach its
        // top-left corner.
        int left = (int)Math.Round((coin.X * _context.Scale) - (size / 2.0));
        int top = (int)Math.Round((coin.Y * _context.Scale) - (size / 2.0));
        float opacity = (float)Math.Clamp(coin.Alpha, 0, 1);
        layer.Mutate(c => c.DrawImage(disc, new Point(left, top), opacity));

        var face = Sprite(key, chute, size, face: true);
        if (face is null)
        {
            return;
        }

        // The face is unsquashed about its centre, turned, and squashed again, so the face
        // keeps its oval outline as the coin spins.
        var origin = new PointF((float)(FaceCentreX * size), (float)(FaceCentreY * size));
        using var turned = face.Clone(c => c.Transform(new AffineTransformBuilder()
            .AppendTranslation(new PointF(-origin.X, -origin.Y))
            .AppendScale(new SizeF(1f, 1.226415f))
            .AppendRotationDegrees((float)coin.Angle)
            .AppendScale(new SizeF(1f, (float)FaceSquash))
            .AppendTranslation(origin)));
        layer.Mutate(c => c.DrawImage(turned, new Point(left, top), opacity));
    }

    /// <summary>
    /// Builds one coin disc or face from the embedded artwork. The artwork is tinted, cut to its
    /// head when a face is asked for, and resized. The result is cached for each look and size.
    /// </summary>
    private Image<Rgba32>? Sprite(string key, PayoutChuteElement chute, int size, bool face)
    {
        // Brightness and weathering are quantised to 5% so a slider does not leave a sprite per notch.
        double brightness = Math.Clamp(chute.CoinBrightness ?? 1, 0.3, 1);
        double weathering = Math.Clamp(chute.Weathering ?? 0, 0, 1);
        string variant = $"coin|{key}|{(int)Math.Round(brightness * 20)}|{(int)Math.Round(weathering * 20)}|{size}|{face}";
        // A null entry is cached too, so missing artwork is not reloaded on every frame.
        if (_context.Derived.TryGetValue(variant, out var cached))
        {
            return cached;
        }

        Image<Rgba32>? built = null;
        using (var stream = typeof(PayoutChutePainter).Assembly.GetManifestResourceStream(ResourcePrefix + key + ".png"))
        {
            if (stream is not null)
            {
                using var copy = Image.Load<Rgba32>(stream);
                // The tint and the face cut are applied at the artwork's own resolution, before
                // the resize.
                Look(copy, brightness, weathering);
                if (face)
                {
                    CutFace(copy);
                }

                built = copy.Clone(c => c.Resize(size, size));
            }
        }

        _context.Derived[variant] = built;
        return built;
    }

    /// <summary>
    /// Darkens the artwork by the brightness. With weathering, it also desaturates and dims the
    /// artwork, warms it towards copper, and adds scattered scuffs.
    /// </summary>
    private static void Look(Image<Rgba32> image, double brightness, double weathering)
    {
        // Full brightness with no wear leaves the pixels as they are.
        if (brightness >= 1 && weathering <= 0)
        {
            return;
        }

        double wear = weathering;
        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                var pixel = image[x, y];
                if (pixel.A == 0)
                {
                    continue;
                }

                double r = pixel.R * brightness;
                double g = pixel.G * brightness;
                double b = pixel.B * brightness;
                if (wear > 0)
                {
                    // Standard luma weights, used to desaturate towards grey.
                    double grey = (0.114 * b) + (0.587 * g) + (0.299 * r);
                    r += (grey - r) * 0.6 * wear;
                    g += (grey - g) * 0.6 * wear;
                    b += (grey - b) * 0.6 * wear;
                    double dim = 1 - (0.3 * wear);
                    r *= dim;
                    g *= dim;
                    b *= dim;
                    r += (114.75 - r) * 0.25 * wear;
                    g += (96.9 - g) * 0.25 * wear;
                    b += (76.5 - b) * 0.25 * wear;
                    // The hash depends only on the pixel position, so every build of a sprite gets
                    // the same scuffs. About one pixel in eight is marked.
                    uint hash = (uint)((x * 73856093) ^ (y * 19349663));
                    if ((hash & 7) == 0)
                    {
                        // The next two bits set the depth. Bits 0 leave the pixel unchanged, and
                        // bits 3 at full wear multiply it by 0.55.
                        double mark = 1 - (0.45 * wear * (((hash >> 3) & 3) / 3.0));
                        r *= mark;
                        g *= mark;
                        b *= mark;
                    }
                }

                image[x, y] = new Rgba32(
                    (byte)Math.Clamp(r, 0, 255),
                    (byte)Math.Clamp(g, 0, 255),
                    (byte)Math.Clamp(b, 0, 255),
                    pixel.A);
            }
        }
    }

    /// <summary>
    /// Keeps only the central ellipse of a face artwork. Everything outside it is cleared, and its
    /// edge is feathered over about two pixels.
    /// </summary>
    private static void CutFace(Image<Rgba32> image)
    {
        double cx = FaceCentreX * image.Width;
        double cy = FaceCentreY * image.Height;
        double rx = FaceRadiusX * image.Width;
        double ry = FaceRadiusY * image.Height;
        // Two pixels expressed in normalised distance. For example, ry = 40 gives 0.05.
        double feather = 2 / ry;
        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                double dx = (x - cx) / rx;
                double dy = (y - cy) / ry;
                double distance = Math.Sqrt((dx * dx) + (dy * dy));
                if (distance >= 1)
                {
                    image[x, y] = default;
                    continue;
                }

                // Alpha rises from 0 at the ellipse edge to 1 about two pixels inside it.
                double alpha = Math.Min(1, (1 - distance) / feather);
                var pixel = image[x, y];
                image[x, y] = new Rgba32(pixel.R, pixel.G, pixel.B, (byte)(pixel.A * alpha));
            }
        }
    }

    private static int SeedFor(string id) =>
        id.Aggregate(17, (hash, c) => (hash * 31) + c) is var h and not 0 ? h : 1;
}
