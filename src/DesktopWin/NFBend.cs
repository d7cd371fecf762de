/*
 * The plain records a bent part is read into (NFPart): its bends, the folding sequence's steps,
 * and an unfolding edit's bends and bend-order steps, exactly as the page sends them.
 */
namespace DesktopWin;

/// <summary>One bend of the part: its index, where it lies along the flat, its direction, label,
/// place in the bend order and kind.</summary>
sealed class NFBend
{
    public int I, Order;
    public double X;
    public bool Up = true;
    public string Label = "", Kind = "fold";
}

/// <summary>One step of the folding sequence: the bend it makes (or the flat blank) and its label.</summary>
sealed class NFStep
{
    public int B;
    public bool Flat;
    public string Label = "";
}

/// <summary>An unfolding edit's bend: angle, direction, kind, inner radius, and the figures the page
/// worked out for it (allowance, radius, K factor, deflection) as text.</summary>
sealed class NFEBend
{
    public int I;
    public double Ang;
    public bool Up = true;
    public string Kind = "fold";
    public double? R;
    public string Ba = "", Ri = "", K = "", Defl = "";
}

/// <summary>One step of an edit's bend order: which bend, its place, whether it is the flat blank,
/// whether the brake can make it, and whether it can move up or down the order.</summary>
sealed class NFOStep
{
    public int I, B, Si = -1;
    public bool Flat, Ok = true, CanUp, CanDown;
}
