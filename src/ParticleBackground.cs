/*
 * Draws an animated, non-interactive backdrop of rising dust, drifting petals, pulsing glow orbs,
 * a sweeping shimmer band and faint scanlines. Attaching to the visual tree seeds the particles
 * and orbs and starts a 16 ms dispatcher timer. Each tick advances a shared time counter, moves
 * everything in UpdateParticles and requests a redraw, so Render paints the layers from the
 * current state. Detaching stops the timer, and a later attach reseeds everything. Speeds are in
 * pixels per tick, not per second.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace TorbeFen;

public class ParticleBackground : Control
{
    private readonly List<Particle> _particles;
    private readonly List<GlowOrb> _orbs;
    private readonly Random _rng;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Advanced by a fixed 0.016 per tick rather than by measured elapsed time, so late ticks slow
    /// the animation; every sine pulse and the shimmer position read it.
    /// </summary>
    private double _time;
    /// <summary>
    /// Random start offsets for the background sine waves, fixed for the life of the instance.
    /// </summary>
    private readonly double _wavePhase1;
    private readonly double _wavePhase2;
    private readonly double _wavePhase3;

    private enum ParticleType { Dust, Petal }

    private class Particle
    {
        /// <summary>
        /// Phase offsets each particle's sway and pulse so they don't move in unison.
        /// </summary>
        public double X, Y, Size, SpeedX, SpeedY, Opacity, Phase;
        /// <summary>
        /// Rotation is in radians; only petals get a nonzero RotationSpeed, so dust rotation stays
        /// 0.
        /// </summary>
        public double Rotation, RotationSpeed;
        public ParticleType Type;
    }

    private class GlowOrb
    {
        public double X, Y, Radius, SpeedX, SpeedY, Opacity, Phase, HueShift;
    }

    public ParticleBackground()
    {
        _particles = new List<Particle>();
        _orbs = new List<GlowOrb>();
        _rng = new Random();

        // Pointer input passes through to controls beneath, and orbs or particles past the edges
        // are clipped to the control's area.
        IsHitTestVisible = false;
        ClipToBounds = true;

        _wavePhase1 = _rng.NextDouble() * Math.PI * 2;
        _wavePhase2 = _rng.NextDouble() * Math.PI * 2;
        _wavePhase3 = _rng.NextDouble() * Math.PI * 2;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Runs on every attach, so re-adding the control discards the old particles and seeds a
        // fresh set.
        InitializeParticles();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _timer.Tick += (_, _) =>
        {
            _time += 0.016;
            UpdateParticles();
            InvalidateVisual();
        };
        _timer.Start();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Without this, ticks would keep updating and invalidating a control that is no longer
        // shown.
        _timer?.Stop();
        _timer = null;
        base.OnDetachedFromVisualTree(e);
    }

    private void InitializeParticles()
    {
        // Bounds are usually still zero on first attach, before layout, so seeding uses a 1400x780
        // fallback; particles outside the real area are pulled back to its edges by the wrap
        // checks in UpdateParticles.
        var w = Bounds.Width > 0 ? Bounds.Width : 1400;
        var h = Bounds.Height > 0 ? Bounds.Height : 780;

        _particles.Clear();
        _orbs.Clear();

        // Dust particles — floating upward gently like ash
        for (int i = 0; i < 55; i++)
        {
            // Dust SpeedY is always negative (-0.15 to -0.5), so dust rises, while SpeedX spans
            // -0.2 to 0.2.
            _particles.Add(new Particle
            {
                X = _rng.NextDouble() * w,
                Y = _rng.NextDouble() * h,
                Size = 1.2 + _rng.NextDouble() * 2.8,
                SpeedX = (_rng.NextDouble() - 0.5) * 0.4,
                SpeedY = -0.15 - _rng.NextDouble() * 0.35,
                Opacity = 0.08 + _rng.NextDouble() * 0.25,
                Phase = _rng.NextDouble() * Math.PI * 2,
                Type = ParticleType.Dust
            });
        }

        // Cherry blossom petals — slow drift
        for (int i = 0; i < 12; i++)
        {
            // Petals always move right and down (0.2–0.7 and 0.3–0.7 px per tick).
            _particles.Add(new Particle
            {
                X = _rng.NextDouble() * w,
                Y = _rng.NextDouble() * h,
                Size = 3.0 + _rng.NextDouble() * 5.0,
                SpeedX = 0.2 + _rng.NextDouble() * 0.5,
                SpeedY = 0.3 + _rng.NextDouble() * 0.4,
                Opacity = 0.05 + _rng.NextDouble() * 0.12,
                Phase = _rng.NextDouble() * Math.PI * 2,
                RotationSpeed = (_rng.NextDouble() - 0.5) * 2.0,
                Type = ParticleType.Petal
            });
        }

        // Slow-moving soft glow orbs
        for (int i = 0; i < 5; i++)
        {
            // Orbs have radii of 80–240 px, move under 0.1 px per tick on each axis, and have base
            // opacity 0.015–0.045.
            _orbs.Add(new GlowOrb
            {
                X = _rng.NextDouble() * w,
                Y = _rng.NextDouble() * h,
                Radius = 80 + _rng.NextDouble() * 160,
                SpeedX = (_rng.NextDouble() - 0.5) * 0.2,
                SpeedY = (_rng.NextDouble() - 0.5) * 0.15,
                Opacity = 0.015 + _rng.NextDouble() * 0.03,
                Phase = _rng.NextDouble() * Math.PI * 2,
                HueShift = _rng.NextDouble() * 30
            });
        }
    }

    private void UpdateParticles()
    {
        var w = Bounds.Width > 0 ? Bounds.Width : 1400;
        var h = Bounds.Height > 0 ? Bounds.Height : 780;

        foreach (var p in _particles)
        {
            // Gentle sine wave drift
            var wave = Math.Sin(_time * 0.5 + p.Phase) * 0.3;
            // The sine adds at most ±0.06 px per tick, a slow sway with a period of 4π units of
            // _time.
            p.X += p.SpeedX + wave * 0.2;
            p.Y += p.SpeedY;

            // Wrap around screen
            if (p.Y < -10) { p.Y = h + 10; p.X = _rng.NextDouble() * w; }
            // A vertical exit re-enters at the opposite edge with a new random X, and the 10 px
            // margin lets a particle fully leave before it reappears.
            if (p.Y > h + 10) { p.Y = -10; p.X = _rng.NextDouble() * w; }
            // Horizontal wraps keep Y unchanged.
            if (p.X < -10) p.X = w + 10;
            if (p.X > w + 10) p.X = -10;

            // Multiplying by 0.016 turns RotationSpeed into radians per tick.
            p.Rotation += p.RotationSpeed * 0.016;
        }

        foreach (var orb in _orbs)
        {
            // Example: with w 800, an orb at X 1200 with radius 100 and SpeedX 0.05 flips once to
            // -0.05. It then stays beyond the edge for many ticks but is heading inward, so the
            // check no longer fires and it returns.
            orb.X += orb.SpeedX;
            orb.Y += orb.SpeedY;

            // Soft bounce, only while heading further out, so an orb left outside comes back
            if (orb.X < -orb.Radius && orb.SpeedX < 0 || orb.X > w + orb.Radius && orb.SpeedX > 0)
                orb.SpeedX *= -1;
            if (orb.Y < -orb.Radius && orb.SpeedY < 0 || orb.Y > h + orb.Radius && orb.SpeedY > 0)
                orb.SpeedY *= -1;
        }
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var w = Bounds.Width;
        var h = Bounds.Height;
        // Before the first layout Bounds are zero, so nothing is drawn.
        if (w <= 0 || h <= 0) return;

        // Dynamic background gradient — subtle shimmer
        var bgWaveA = Math.Sin(_time * 0.15 + _wavePhase1) * 0.5 + 0.5;
        var bgWaveB = Math.Sin(_time * 0.1 + _wavePhase2) * 0.5 + 0.5;
        var bgWaveC = Math.Sin(_time * 0.08 + _wavePhase3) * 0.5 + 0.5;

        // Each wave is mapped from [-1,1] to [0,1], so bgRed runs 12–20 and bgRedEdge 20–30 before
        // the byte cast truncates.
        byte bgRed = (byte)(12 + bgWaveA * 8);
        byte bgRedEdge = (byte)(20 + bgWaveB * 10);

        var bgGradient = new RadialGradientBrush
        {
            Center = new RelativePoint(0.5, 0.5, Avalonia.RelativeUnit.Relative),
            RadiusX = new RelativeScalar(0.7, Avalonia.RelativeUnit.Relative),
            RadiusY = new RelativeScalar(0.7, Avalonia.RelativeUnit.Relative),
        };
        // Alpha rises from centre (offset 0.0) to rim (1.0), so the middle is transparent and the
        // edges most opaque.
        bgGradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, bgRedEdge, 0x02, 0x02), 0.0));
        bgGradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x19, bgRed, 0x00, 0x00), 0.6));
        bgGradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x2D, 0x08, 0x00, 0x00), 1.0));
        // Drawn first; orbs, shimmer, particles and scanlines follow in that order, each on top of
        // the last.
        context.DrawRectangle(bgGradient, null, new Rect(0, 0, w, h));

        // Soft glow orbs
        foreach (var orb in _orbs)
        {
            // pulse spans 0.2–1.0, so alpha peaks at Opacity×255; e.g. Opacity 0.03 at pulse 1
            // gives 7.65, truncated to 7.
            var pulse = Math.Sin(_time * 0.3 + orb.Phase) * 0.4 + 0.6;
            var alpha = (byte)(orb.Opacity * pulse * 255);
            // HueShift is 0–30, so this channel stays within 180–210.
            var hue = (byte)Math.Clamp(180 + orb.HueShift, 0, 255);

            var gradient = new RadialGradientBrush
            {
                Center = new RelativePoint(0.5, 0.5, Avalonia.RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.5, Avalonia.RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.5, Avalonia.RelativeUnit.Relative),
            };
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, hue, 0x0A, 0x0A), 0.0));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(alpha * 0.3), hue, 0x00, 0x00), 0.5));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, hue, 0x00, 0x00), 1.0));

            // The size breathes between 0.88× and 1.2× Radius. The brush's relative radii of 0.5
            // fit the gradient to this square, so it fades out at the circle's edge and the
            // corners take the transparent last stop.
            var r = orb.Radius * (0.8 + pulse * 0.4);
            context.DrawRectangle(gradient, null,
                new Rect(orb.X - r, orb.Y - r, r * 2, r * 2));
        }

        // Shimmer line — sweeping highlight
        var shimmerY = (_time * 30) % (h + 80) - 40;
        // The band moves 30 px per unit of _time (0.48 px per tick) and wraps over h+80, starting
        // 40 px above the top; with h 780 and _time 30, 900 % 860 − 40 gives 0.
        var shimmerGradient = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, Avalonia.RelativeUnit.Relative),
        };
        // These stops span the 60 px band's height, peaking in alpha at its middle and fading to
        // transparent at both edges.
        shimmerGradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0x1E, 0x1E), 0.0));
        shimmerGradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x06, 0xFF, 0x28, 0x28), 0.4));
        shimmerGradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x0A, 0xFF, 0x32, 0x32), 0.5));
        shimmerGradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x06, 0xFF, 0x28, 0x28), 0.6));
        shimmerGradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0x1E, 0x1E), 1.0));

        context.DrawRectangle(shimmerGradient, null,
            new Rect(0, shimmerY, w, 60));

        // Particles
        foreach (var p in _particles)
        {
            // pulse spans 0.4–1.0 and runs five times faster than the orbs' pulse; dust opacity
            // tops out at 0.33, so its alpha is at most 84.
            var pulse = Math.Sin(_time * 1.5 + p.Phase) * 0.3 + 0.7;
            var alpha = (byte)(p.Opacity * pulse * 255);

            // The matrices apply left to right: first centre the Size×Size/2 ellipse on the
            // origin, then rotate it about that centre, then move it to (X, Y). Disposing the
            // pushed transform restores the context for the next particle.
            if (p.Type == ParticleType.Petal)
            {
                // Soft petal shape
                using (context.PushTransform(
                    Matrix.CreateTranslation(-p.Size * 0.5, -p.Size * 0.25) *
                    Matrix.CreateRotation(p.Rotation) *
                    Matrix.CreateTranslation(p.X, p.Y)))
                {
                    var petalGradient = new RadialGradientBrush();
                    petalGradient.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, 0xFF, 0x64, 0x64), 0.0));
                    petalGradient.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(alpha * 0.5), 0xC8, 0x32, 0x32), 0.6));
                    petalGradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x96, 0x1E, 0x1E), 1.0));
                    context.DrawEllipse(petalGradient, null,
                        new Rect(0, 0, p.Size, p.Size * 0.5));
                }
            }
            else
            {
                // Dust — soft round glow
                var dustGradient = new RadialGradientBrush();
                dustGradient.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, 0xFF, 0x78, 0x64), 0.0));
                dustGradient.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(alpha * 0.3), 0xFF, 0x3C, 0x3C), 0.5));
                dustGradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xC8, 0x1E, 0x1E), 1.0));

                // Dust is drawn at four times Size in diameter (4.8–16 px), centred on (X, Y).
                var dustR = p.Size * 2;
                context.DrawEllipse(dustGradient, null,
                    new Rect(p.X - dustR, p.Y - dustR, dustR * 2, dustR * 2));
            }
        }

        // Extremely subtle scanline overlay
        var scanlinePen = new Pen(new SolidColorBrush(Color.FromArgb(0x03, 0xFF, 0x64, 0x64)), 0.5);
        // Lines are 0.5 px thick and 4 px apart, across the full width over every other layer.
        for (double y = 0; y < h; y += 4)
        {
            context.DrawLine(scanlinePen, new Point(0, y), new Point(w, y));
        }
    }
}
