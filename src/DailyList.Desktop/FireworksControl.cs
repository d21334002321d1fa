/*
 * Draws a short fireworks animation as an overlay that ignores input. Start seeds particle bursts
 * and starts a timer that repaints about every 33 ms. Render places each particle from the elapsed
 * wall-clock time, not from a tick count.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace DailyList.Desktop;

public sealed class FireworksControl : Control
{
    private static readonly Color[] FireworkColors =
    {
        Color.Parse("#E53935"), Color.Parse("#FB8C00"), Color.Parse("#FDD835"),
        Color.Parse("#43A047"), Color.Parse("#1E88E5"), Color.Parse("#8E24AA"),
        Color.Parse("#EC407A")
    };

    private readonly DispatcherTimer _timer;
    private readonly Random _random = new();
    private readonly List<Particle> _particles = new();
    private DateTimeOffset _started;

    public FireworksControl()
    {
        // With hit testing off, clicks pass through to the controls underneath.
        IsHitTestVisible = false;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) =>
        {
            // The repaint below still runs on the stopping tick. By then age exceeds 1.15, so
            // nothing is drawn and the overlay clears.
            if ((DateTimeOffset.UtcNow - _started).TotalSeconds > 3.1)
                _timer.Stop();
            InvalidateVisual();
        };
    }

    public void Start()
    {
        _particles.Clear();
        // 7 bursts of 32 particles make 224 particles. Origins are fractions of the bounds: x from
        // 0.12 to 0.88, y from 0.12 to 0.64.
        for (var burst = 0; burst < 7; burst++)
        {
            var originX = 0.12 + _random.NextDouble() * 0.76;
            var originY = 0.12 + _random.NextDouble() * 0.52;
            var color = FireworkColors[_random.Next(FireworkColors.Length)];
            for (var i = 0; i < 32; i++)
            {
                var angle = 2 * Math.PI * i / 32 + _random.NextDouble() * 0.12;
                _particles.Add(new Particle(originX, originY, Math.Cos(angle), Math.Sin(angle),
                    0.12 + _random.NextDouble() * 0.2, color));
            }
        }
        _started = DateTimeOffset.UtcNow;
        _timer.Start();
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (_particles.Count == 0) return;
        var elapsed = (DateTimeOffset.UtcNow - _started).TotalSeconds;
        foreach (var particle in _particles)
        {
            // Drawing ends at age 1.15, which is about 1.4 s of elapsed time (1.15 / 0.82).
            var age = elapsed * 0.82;
            if (age > 1.15) continue;
            var x = Bounds.Width * (particle.OriginX + particle.DirectionX * particle.Speed * age);
            // The age-squared term adds downward drift: at age 1, a particle sits 0.11 of the
            // height lower.
            var y = Bounds.Height * (particle.OriginY + particle.DirectionY * particle.Speed * age + age * age * 0.11);
            // Opacity falls linearly with age: age 0 gives 255, and age 0.575 gives 127.
            var opacity = Math.Clamp((1 - age / 1.15) * 255, 0, 255);
            var brush = new SolidColorBrush(Color.FromArgb((byte)opacity, particle.Color.R, particle.Color.G, particle.Color.B));
            context.DrawEllipse(brush, null, new Point(x, y), 3.4, 3.4);
        }
    }

    private sealed record Particle(double OriginX, double OriginY, double DirectionX, double DirectionY,
        double Speed, Color Color);
}
