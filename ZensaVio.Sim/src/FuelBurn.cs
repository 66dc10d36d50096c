using System;
using System.Collections.Generic;

namespace ZensaVio.Sim;

/// <summary>
/// Fuel burn per hour, from the change in total fuel quantity over a sliding
/// window of sim time. Under <see cref="MinS"/> of samples the burn is unknown;
/// a gap longer than <see cref="GapS"/>, or a rise of more than
/// <see cref="RefuelLb"/> in one read (refuelling), restarts the window.
/// </summary>
public sealed class FuelBurn
{
    /// <summary>
    /// Seconds, except RefuelLb in pounds. The burn needs 120 sim seconds of data and looks back at
    /// most 300.
    /// </summary>
    public const double WindowS = 300, MinS = 120, FlatS = 20, RefuelLb = 20, GapS = 30;

    readonly Queue<(double T, double Lb)> _pts = new();
    double _clock;                                 // sim seconds since the window started
    /// <summary>
    /// Only updated when the reading moves, so a slow drift below 0.01 lb per read never counts as
    /// a change.
    /// </summary>
    double _lastLb = double.NaN;                    // last fuel reading that changed
    double _flatS;                                  // wall seconds the reading has stood still while fuel flows
    DateTime _last;                                 // wall time of the last read
    double _levelS;                                 // sim seconds held level
    double _flatClock;                              // sim seconds of the current flat stretch

    /// <summary>Burn in lb per hour over the window, or NaN when unknown.</summary>
    public double Pph { get; private set; } = double.NaN;

    /// <summary>The last burn measured after a full window of level flight.</summary>
    public double CruisePph { get; private set; } = double.NaN;

    public void Reset() { _pts.Clear(); _clock = 0; _lastLb = double.NaN; _flatS = 0; _flatClock = 0; _last = default; _levelS = 0; Pph = CruisePph = double.NaN; }

    /// <summary>One sample of total fuel, with the reported flow and sim rate.</summary>
    /// <param name="level">Whether the aircraft is in the level band right now.</param>
    public void Note(double fuelLb, double flowPph, double simRate, DateTime at, bool level = false)
    {
        if (!double.IsFinite(fuelLb))
        {
            Reset();
            return;
        }

        double wall = _last == default ? 0 : (at - _last).TotalSeconds;
        // A backward clock, a gap over 30 s, or a rise of over 20 lb since the last changed
        // reading starts the window over.
        if (wall < 0 || wall > GapS || (double.IsFinite(_lastLb) && fuelLb > _lastLb + RefuelLb))
        {
            Reset();
            wall = 0;
        }
        _last = at;

        // Wall seconds scaled by sim rate, e.g. 2 s at 4x is 8 sim seconds; a bad or non-positive
        // rate counts as 1x.
        double dt = wall * (double.IsFinite(simRate) && simRate > 0 ? simRate : 1);
        _levelS = level ? _levelS + dt : 0;

        if (double.IsFinite(_lastLb) && Math.Abs(fuelLb - _lastLb) < 0.01)
        {
            // A reading that stands still while fuel flows is held back until it moves.
            if (flowPph > 1)
            {
                _flatS += wall;
                _flatClock += dt;
            }
            else
            {
                // With no flow, a flat reading is real and is recorded.
                _clock += dt;
                _pts.Enqueue((_clock, fuelLb));
            }
        }
        else
        {
            // A flat stretch of up to 20 wall seconds is counted as time when the reading moves
            // again; a longer one is dropped from the clock.
            if (_flatS > 0 && _flatS <= FlatS) _clock += _flatClock;
            _flatS = 0;
            _flatClock = 0;
            _clock += dt;
            _pts.Enqueue((_clock, fuelLb));
            _lastLb = fuelLb;
        }

        // At least two points stay in the queue so a rate can always be taken.
        while (_pts.Count > 2 && _clock - _pts.Peek().T > WindowS)
            _pts.Dequeue();

        Pph = double.NaN;
        if (_pts.Count < 2) return;

        var first = _pts.Peek();
        double span = _clock - first.T;
        double burned = first.Lb - fuelLb;
        if (span >= MinS && burned > 0)
        {
            // Pounds over sim seconds to per hour, e.g. 50 lb over 150 s gives 1200 pph.
            double pph = burned / span * 3600;
            if (pph > 1) Pph = pph;
        }

        // Cruise is taken only after 300 sim seconds of unbroken level flight with a known burn.
        if (_levelS >= WindowS && double.IsFinite(Pph))
            CruisePph = Pph;
    }
}
