/*
 * Represents a directed segment between two distinct integer points and answers intersection and
 * containment questions about it. Intersect asks IntersectLine for the crossing of the two
 * infinite lines, then uses ContainsPoint to keep only what lies on both segments. It also handles
 * collinear segments that meet at a single shared endpoint. All arithmetic is integer, so computed
 * crossings and the on-line test truncate toward zero.
 */
using System;
using System.Drawing;

public sealed class LineSegment : IEquatable<LineSegment>
{
    public LineSegment(Point Begin_, Point End_)
        : base()
    {
        if (Begin_.Equals(End_) == true)
        {
            throw new ArgumentException("A line segment's begin and end points cannot be equal.");
        }
        _Begin = Begin_;
        _End = End_;
    }

    public LineSegment(Int32 X1_, Int32 Y1_, Int32 X2_, Int32 Y2_)
        : this(new Point(X1_, Y1_), new Point(X2_, Y2_))
    {
    }

    public LineSegment(Point Begin_, Int32 X2_, Int32 Y2_)
        : this(Begin_, new Point(X2_, Y2_))
    {
    }

    public LineSegment(Int32 X1_, Int32 Y1_, Point End_)
        : this(new Point(X1_, Y1_), End_)
    {
    }

    private Point _Begin;

    private Point _End;

    /// <summary>
    /// Unit segments on the axes. The axis methods pass them to IntersectLine, which treats them as
    /// infinite lines, so their length does not matter.
    /// </summary>
    public static readonly LineSegment XAxis = new LineSegment(0, 0, 1, 0);

    public static readonly LineSegment YAxis = new LineSegment(0, 0, 0, 1);

    public Point GetStart()
    {
        return (_Begin);
    }

    public void SetStart(Point Value_)
    {
        _Begin = Value_;
    }

    public Point GetEnd()
    {
        return (_End);
    }

    public void SetEnd(Point Value_)
    {
        _End = Value_;
    }

    /// <summary>
    /// For a vertical segment this divides a nonzero double by zero, which yields positive or
    /// negative infinity. A segment from (0,0) to (2,1) gives 0.5.
    /// </summary>
    public Double Slope()
    {
        return (Convert.ToDouble(this.GetEnd().Y - this.GetStart().Y) / Convert.ToDouble(this.GetEnd().X - this.GetStart().X));
    }

    public IntersectionResult IntersectXAxis()
    {
        return (this.IntersectLine(XAxis));
    }

    public IntersectionResult IntersectYAxis()
    {
        return (this.IntersectLine(YAxis));
    }

    public IntersectionResult Intersect(LineSegment Segment_)
    {
        IntersectionResult _Result = this.IntersectLine(Segment_);
        // A single crossing of the two lines counts only if it lies within both segments.
        if (_Result.GetKind() == IntersectionKind.OneCommonPoint)
        {
            if (this.ContainsPoint(_Result.GetPoint()) && Segment_.ContainsPoint(_Result.GetPoint()))
            {
                return (_Result);
            }
            return (new IntersectionResult(IntersectionKind.NoCommonPoint));
        }
        // The collinear case. Each check below finds an endpoint shared by both segments; if the
        // two remaining ends lie on opposite sides of it, that point is the whole overlap.
        // Example: (0,0)-(2,0) and (0,0)-(-3,0) share (0,0), and (2,0)-(-3,0) contains it, so
        // (0,0) is returned. The check that the other ends differ keeps the helper segment from
        // having equal points, which the constructor rejects.
        if (_Result.GetKind() == IntersectionKind.InfinityCommonPoints)
        {
            if (this.GetStart().Equals(Segment_.GetStart()) && !this.GetEnd().Equals(Segment_.GetEnd()))
            {
                LineSegment _Outer = new LineSegment(this.GetEnd(), Segment_.GetEnd());
                if (_Outer.ContainsPoint(this.GetStart()))
                {
                    return (new IntersectionResult(this.GetStart()));
                }
            }
            if (this.GetStart().Equals(Segment_.GetEnd()) && !this.GetEnd().Equals(Segment_.GetStart()))
            {
                LineSegment _Outer = new LineSegment(this.GetEnd(), Segment_.GetStart());
                if (_Outer.ContainsPoint(this.GetStart()))
                {
                    return (new IntersectionResult(this.GetStart()));
                }
            }
            if (this.GetEnd().Equals(Segment_.GetStart()) && !this.GetStart().Equals(Segment_.GetEnd()))
            {
                LineSegment _Outer = new LineSegment(this.GetStart(), Segment_.GetEnd());
                if (_Outer.ContainsPoint(this.GetEnd()))
                {
                    return (new IntersectionResult(this.GetEnd()));
                }
            }
            if (this.GetEnd().Equals(Segment_.GetEnd()) && !this.GetStart().Equals(Segment_.GetStart()))
            {
                LineSegment _Outer = new LineSegment(this.GetStart(), Segment_.GetStart());
                if (_Outer.ContainsPoint(this.GetEnd()))
                {
                    return (new IntersectionResult(this.GetEnd()));
                }
            }
            // Otherwise collinear segments overlap if an endpoint of the other falls on this
            // segment, or this segment lies inside the other.
            if (this.ContainsPoint(Segment_.GetStart()) || this.ContainsPoint(Segment_.GetEnd()) || Segment_.ContainsPoint(this.GetStart()))
            {
                return (_Result);
            }
            return (new IntersectionResult(IntersectionKind.NoCommonPoint));
        }
        return (_Result);
    }

    /// <summary>
    /// Intersects the two infinite lines. Coordinates are rounded toward zero, and coordinates
    /// beyond about 20,000 can overflow Int32.
    /// </summary>
    public IntersectionResult IntersectLine(LineSegment Segment_)
    {
        Int32 _X1 = this.GetStart().X,
        _Y1 = this.GetStart().Y;
        Int32 _X2 = this.GetEnd().X,
        _Y2 = this.GetEnd().Y;
        Int32 _X3 = Segment_.GetStart().X,
        _Y3 = Segment_.GetStart().Y;
        Int32 _X4 = Segment_.GetEnd().X,
        _Y4 = Segment_.GetEnd().Y;
        Int32 _denominator;
        // This is (Y2-Y1)(X4-X3) - (X2-X1)(Y4-Y3), the cross product of the two directions. Zero
        // means the lines are parallel: they coincide if this line passes through both ends of the
        // other, and otherwise they never meet.
        _denominator = (_X4 * (_Y2 - _Y1) + _X3 * (_Y1 - _Y2) + _X2 * (_Y3 - _Y4) + _X1 * (_Y4 - _Y3));
        if (_denominator == 0)
        {
            if (this.CoversSegment(Segment_))
            {
                return (new IntersectionResult(IntersectionKind.InfinityCommonPoints));
            }
            return (new IntersectionResult(IntersectionKind.NoCommonPoint));
        }
        Int32 _X, _Y;
        // Example: (0,2)-(2,0) against the X axis gives a denominator of -2 and a numerator of -4,
        // so X is 2, and Y below works out as 0.
        _X = (Int32)(((Int64)_X1 * (_X4 * (_Y1 - _Y3) + _X3 * (_Y3 - _Y1) + _X4 * (_Y2 - _Y1) + _X3 * (_Y1 - _Y2) + _X3 * (_Y4 - _Y3)) + (Int64)_X2 * (_X3 * (_Y1 - _Y3 - _Y4 + _Y3) + _X4 * (_Y3 - _Y1))) / _denominator);
        // Y comes from this segment's line unless that line is vertical, in which case the other
        // line's equation is used.
        Int32 _DeltaX1 = _X2 - _X1;
        if (_DeltaX1 != 0)
        {
            _Y = (_X - _X1) * (_Y2 - _Y1) / _DeltaX1 + _Y1;
        }
        else
        {
            Int32 _DeltaX2 = _X4 - _X3;
            if (_DeltaX2 != 0)
            {
                _Y = (_X - _X3) * (_Y4 - _Y3) / _DeltaX2 + _Y3;
            }
            else
            {
                if (this.CoversSegment(Segment_))
                {
                    return (new IntersectionResult(IntersectionKind.InfinityCommonPoints));
                }
                return (new IntersectionResult(IntersectionKind.NoCommonPoint));
            }
        }
        return (new IntersectionResult(new Point(_X, _Y)));
    }

    public Boolean ContainsPoint(Point Point_)
    {
        Boolean _check = this.IsOnLine(Point_);
        if (_check == false)
        {
            return (false);
        }
        Int32 _x0 = Point_.X,
        _y0 = Point_.Y;
        Point _Start = this.GetStart(),
        _Finish = this.GetEnd();
        // Being on the line is not enough. The point must also lie in the box spanned by the two
        // ends, edges included.
        return (_x0 >= Math.Min(_Start.X, _Finish.X) && _x0 <= Math.Max(_Start.X, _Finish.X) && _y0 >= Math.Min(_Start.Y, _Finish.Y) && _y0 <= Math.Max(_Start.Y, _Finish.Y));
    }

    public Boolean IsOnLine(Point Point_)
    {
        Int32 _X1 = this.GetStart().X,
        _Y1 = this.GetStart().Y;
        Int32 _X2 = this.GetEnd().X,
        _Y2 = this.GetEnd().Y;
        Int32 _x0 = Point_.X,
        _y0 = Point_.Y;
        Int32 _DeltaX = _X2 - _X1;
        if (_DeltaX == 0)
        {
            return (_x0 == _X1);
        }
        // The line's Y at x0 is computed with integer division and then compared to y0. So (1,0)
        // counts as on the line from (0,0) to (2,1), where the exact Y is 0.5.
        Int32 _Offset = (_x0 - _X1) * (_Y2 - _Y1) / _DeltaX + _Y1 - _y0;
        return (_Offset == 0);
    }

    public Boolean CoversSegment(LineSegment Segment_)
    {
        return (this.IsOnLine(Segment_.GetStart()) && this.IsOnLine(Segment_.GetEnd()));
    }

    public Boolean IsEqualTo(LineSegment Segment_)
    {
        return (this.Equals(Segment_));
    }

    public Boolean Equals(LineSegment LineToCompare_)
    {
        // Points compare in order, so a segment and its reverse are not equal.
        return (GetStart().Equals(LineToCompare_.GetStart()) && GetEnd().Equals(LineToCompare_.GetEnd()));
    }

    public override bool Equals(Object Segment_)
    {
        return (Segment_ is LineSegment && this.Equals((LineSegment) Segment_));
    }

    public override Int32 GetHashCode()
    {
        // Equal segments give equal sums. A reversed segment also hashes the same, although it is
        // not equal.
        return (GetStart().GetHashCode() + GetEnd().GetHashCode());
    }

    public override String ToString()
    {
        // XAxis prints as ((0, 0), (1, 0)).
        return (String.Format("(({0}, {1}), ({2}, {3}))", GetStart().X, GetStart().Y, GetEnd().X, GetEnd().Y));
    }
}
