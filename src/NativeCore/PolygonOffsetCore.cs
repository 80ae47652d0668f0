/*
 * Offsets a closed polygon outward for a positive distance or inward for a negative one, returning
 * a new ring, or an empty list when nothing survives. Offset first normalizes the winding. It then
 * shifts each non-degenerate edge along its normal and joins neighbouring shifted edges with a
 * round arc or a capped miter point. Repair follows in a fixed order: spike removal, cutting at
 * proper self-crossings, jitter smoothing, and, for insets only, splitting at vertex touches to
 * keep one lobe. The caller's winding is restored last.
 */
using System;
using System.Collections.Generic;


namespace BriroLia.NativeCore;

internal static class PolygonOffsetCore
{
    /// <summary>
    /// MiterLimit caps a miter point's distance from its vertex as a multiple of |distance|;
    /// RoundJoinMiterLimit is the miter-to-radius ratio above which an arc replaces the miter.
    /// </summary>
    private const double MiterLimit = 4.0;
    private const double RoundJoinMiterLimit = 1.5;
    /// <summary>
    /// RoundJoinMinStep is the smallest angle one arc segment may span, so a join sweeping at most
    /// pi never gets more than 15 segments.
    /// </summary>
    private const double RoundJoinTolerance = 0.02;
    private const double RoundJoinMinStep = Math.PI / 15.0;
    private const double CollapseAreaEpsilon = 1e-6;

    public static List<Pt> Offset(List<Pt> polygon, double distance)
    {
        // A near-zero distance hands back the caller's list itself, not a copy.
        if (polygon.Count < 3) return new(); if (Math.Abs(distance) < 1e-9) return polygon;
        // Merging at 5% of |distance| means, for example, that distance 2 drops points closer than
        // 0.1 to the last kept point; the merged list is a new list, so the reversal below leaves
        // the caller's list untouched.
        var input = MergeCloseVertices(polygon, Math.Abs(distance) * 0.05);
        if (input.Count < 3) return new();
        // After this the input has SignedArea <= 0, and the normal (Y,-X) below points away from
        // the interior: the bottom edge (0,0)->(1,0) of the unit square gets (0,-1).
        bool originalWasCcw = SignedArea(input) > 0; if (originalWasCcw) input.Reverse();
        List<(Pt A,Pt B)> lines = new(input.Count);
        for (int i=0;i<input.Count;++i)
        {
            Pt a=input[i], b=input[(i+1)%input.Count], edge=b-a; double len=edge.Length;
            // A zero-length edge keeps its unshifted endpoints; they sit at distance 0 from the
            // vertex, so RoundJoin declines at both of its ends.
            if (len <= 1e-9) { lines.Add((a,b)); continue; }
            Pt n = new(edge.Y/len,-edge.X/len); lines.Add((a + n*distance,b + n*distance));
        }
        // With distance 2, a miter point landing 20 from its vertex is pulled back along the same
        // direction to 8.
        List<Pt> shifted=new(input.Count); double capDist=Math.Abs(distance)*MiterLimit;
        for (int i=0;i<input.Count;++i)
        {
            var prev=lines[(i+input.Count-1)%input.Count]; var curr=lines[i]; var vertex=input[i];
            var round=RoundJoin(prev,curr,vertex,Math.Abs(distance));
            // Without an arc, the miter is where the two shifted lines meet; parallel lines, as at
            // collinear neighbouring edges, fall back to the midpoint of their facing endpoints.
            if (round != null) shifted.AddRange(round);
            else { Pt ip=LineIntersection(prev.A,prev.B,curr.A,curr.B) ?? new Pt((prev.B.X+curr.A.X)*0.5,(prev.B.Y+curr.A.Y)*0.5); var delta=ip-vertex; double deltaLength=delta.Length; shifted.Add(deltaLength>capDist&&capDist>0?vertex+delta*(capDist/deltaLength):ip); }
        }
        List<Pt> result=new(shifted.Count);
        for (int i=0;i<shifted.Count;++i)
        {
            var previous=shifted[(i+shifted.Count-1)%shifted.Count];
            var current=shifted[i];
            var next=shifted[(i+1)%shifted.Count];
            var incoming=current-previous;
            var outgoing=next-current;
            double dot=Pt.Dot(incoming,outgoing);
            double incomingLength=incoming.Length;
            double outgoingLength=outgoing.Length;
            double spanLength=Pt.Distance(next,previous);
            // A reversal next to a near-zero edge, while the neighbours are apart, marks a
            // hairline spike from coincident join points.
            if (dot < 0 && Math.Min(incomingLength,outgoingLength) < 1e-6 && spanLength > 1e-6)
                continue;
            result.Add(current);
        }
        bool inset = distance < 0;
        // -1 requires kept loops to wind like the normalized input; 0 accepts either winding and
        // also disables the inverted-edge check. Outsets pass null, so only size decides.
        double validSign = inset && SignedArea(input) < -1e-6 ? -1.0 : 0.0;
        result = RemoveSelfCrossingLoops(result, inset ? validSign : null);
        result = SimplifyJitter(result, SimplifyTolerance(distance)); if(result.Count<3) return new();
        // SegmentIntersection ignores endpoint touches, so lobes pinched at a single vertex
        // survive crossing removal; for insets SurvivingLobe splits them and keeps at most one.
        if(inset){ result=SurvivingLobe(result,validSign,validSign!=0?input:null,Math.Abs(distance),SimplifyTolerance(distance)); if(result.Count<3) return new(); }
        if (originalWasCcw) result.Reverse();
        return result;
    }

    /// <summary>
    /// Each point is compared with the last kept point, not its raw predecessor. The wrap-around
    /// trim stops at three points, so a triangle may keep a short closing edge.
    /// </summary>
    private static List<Pt> MergeCloseVertices(List<Pt> points,double minimum)
    {
        var result=new List<Pt>(points.Count);
        foreach(var p in points) if(result.Count==0||Pt.Distance(p,result[^1])>=minimum) result.Add(p);
        while(result.Count>3&&Pt.Distance(result[0],result[^1])<minimum) result.RemoveAt(result.Count-1);
        return result;
    }
    /// <summary>
    /// Returns arc points from previous.B around vertex to current.A, or null to ask for a miter.
    /// Both endpoints must lie within 0.1% of radius from vertex, which holds only where both edges
    /// were really shifted.
    /// </summary>
    private static List<Pt>? RoundJoin((Pt A,Pt B) previous,(Pt A,Pt B) current,Pt vertex,double radius)
    {
        Pt fromPrev=previous.B-vertex,fromCurr=current.A-vertex;
        if(Math.Abs(fromPrev.Length-radius)>=radius*0.001||Math.Abs(fromCurr.Length-radius)>=radius*0.001) return null;
        Pt miter;
        if(LineIntersection(previous.A,previous.B,current.A,current.B) is {} raw) miter=raw; else return null;
        Pt previousDirection=previous.B-previous.A; double previousLengthSquared=Pt.Dot(previousDirection,previousDirection);
        // The meeting point must lie past previous.B (parameter above 1), meaning the shifted
        // edges leave a gap instead of crossing.
        if(previousLengthSquared<=1e-18||Pt.Dot(miter-previous.A,previousDirection)/previousLengthSquared<=1.0) return null;
        if((miter-vertex).Length<=radius*RoundJoinMiterLimit) return null;
        double delta=Math.Atan2(Pt.Cross(fromPrev,fromCurr),Pt.Dot(fromPrev,fromCurr));
        // Radius 1 gives 2*acos(0.98) ≈ 0.40 rad, so 90 degrees takes 4 segments; radius 10 gives
        // ≈ 0.13, raised to pi/15, so 8 segments. The clamp keeps Acos defined for radius below
        // 0.01.
        double maximumStep=2*Math.Acos(Math.Max(-1,1-RoundJoinTolerance/radius));
        double step=Math.Max(RoundJoinMinStep,maximumStep);
        int segments=Math.Max(1,(int)Math.Ceiling(Math.Abs(delta)/step));
        double start=Math.Atan2(fromPrev.Y,fromPrev.X); var result=new List<Pt>(segments+1);
        for(int i=0;i<=segments;++i){double angle=start+delta*i/segments;result.Add(new(vertex.X+radius*Math.Cos(angle),vertex.Y+radius*Math.Sin(angle)));}
        return result;
    }
    /// <summary>
    /// Cuts the ring at its first proper crossing into two loops that both begin and end at the
    /// crossing point, and keeps one; after 64 cuts the current ring is returned even if crossings
    /// remain.
    /// </summary>
    private static List<Pt> RemoveSelfCrossingLoops(List<Pt> polygon, double? validSign)
    {
        List<Pt> result=RemoveTinyEdges(polygon); if(result.Count<3) return new();
        for (int iteration=0; iteration<64; ++iteration){
            var intersection=FirstSelfIntersection(result); if(intersection==null) break;
            var (start,end,point)=intersection.Value;
            // Six points crossing between edges 1 and 4 at X give later X,2,3,4 and middle
            // X,5,0,1.
            var later=CandidateRing(result,point,start+1,end); var middle=CandidateRing(result,point,end+1,start);
            // The larger absolute area wins unless validSign is set and exactly one loop has the
            // required winding.
            bool chooseLater=Math.Abs(SignedArea(later))>=Math.Abs(SignedArea(middle));
            if(validSign is {} sign){
                bool laterValid=IsValidLoop(later,sign), middleValid=IsValidLoop(middle,sign);
                if(laterValid!=middleValid) chooseLater=laterValid;
            }
            // A piece with as many points as the ring means no progress, so cutting stops.
            var next=chooseLater?later:middle; if(next.Count<3||next.Count==result.Count) break;
            result=RemoveTinyEdges(next);
        }
        return result;
    }
    private static bool IsValidLoop(List<Pt> loop, double validSign)
    {
        if(loop.Count<3)return false;
        double area=SignedArea(loop);
        return validSign==0?Math.Abs(area)>CollapseAreaEpsilon:area*validSign>CollapseAreaEpsilon;
    }
    /// <summary>
    /// Splits rings from a stack at vertex touches; ring pieces without a touch, or popped after
    /// the 64-pop budget, become candidates. The largest valid, non-inverted candidate wins.
    /// </summary>
    private static List<Pt> SurvivingLobe(List<Pt> ring,double validSign,List<Pt>? input,double distance,double tolerance)
    {
        var pending=new List<List<Pt>>{ring}; var candidates=new List<List<Pt>>(); int remaining=64;
        while(pending.Count>0)
        {
            var current=pending[^1]; pending.RemoveAt(pending.Count-1); remaining--;
            var touch=remaining>0?FirstVertexTouch(current):null;
            if(touch==null){candidates.Add(current);continue;}
            // In an 8-point ring with vertex 2 on edge 5, first is 2,3,4,5 and second 2,6,7,0,1;
            // each uses part of edge 5 as a side.
            var (start,end)=touch.Value;int count=current.Count;
            var first=new List<Pt>();int index=start;
            while(true)
            {
                first.Add(current[index]);
                if(index==end)break;
                index=(index+1)%count;
            }
            var second=new List<Pt>{current[start]};
            index=(end+1)%count;
            while(index!=start)
            {
                second.Add(current[index]);
                index=(index+1)%count;
            }
            foreach(var source in new[]{first,second})
            {
                var component=SimplifyJitter(RemoveTinyEdges(source),tolerance);
                if(component.Count>=3)pending.Add(component);
            }
        }
        List<Pt>? best=null;
        foreach(var candidate in candidates)
        {
            if(!IsValidLoop(candidate,validSign)) continue;
            if(input!=null&&HasInvertedEdge(candidate,input,distance)) continue;
            if(best==null||Math.Abs(SignedArea(candidate))>Math.Abs(SignedArea(best)))best=candidate;
        }
        return best ?? new();
    }
    /// <summary>
    /// An edge is inverted when it is near-parallel (Cross below 1e-3) to input edge lines at about
    /// distance from its start, and none of those input edges points the same way. Spacing is
    /// measured to the infinite input line.
    /// </summary>
    private static bool HasInvertedEdge(List<Pt> loop, List<Pt> input, double distance)
    {
        const double orientationEpsilon=1e-3;
        double spacingTolerance=distance*1e-3+1e-6;
        for(int i=0;i<loop.Count;++i)
        {
            var start=loop[i];
            var end=loop[(i+1)%loop.Count];
            double edgeLength=Pt.Distance(start,end);
            if(edgeLength<=1e-6)continue;
            var direction=(end-start)/edgeLength;
            bool matched=false,forward=false;
            for(int j=0;j<input.Count;++j)
            {
                var inputStart=input[j];
                var inputEnd=input[(j+1)%input.Count];
                double inputLength=Pt.Distance(inputStart,inputEnd);
                if(inputLength<=1e-9)continue;
                var inputDirection=(inputEnd-inputStart)/inputLength;
                if(Math.Abs(Pt.Cross(direction,inputDirection))>=orientationEpsilon)continue;
                if(Math.Abs(Math.Abs(Pt.Cross(start-inputStart,inputDirection))-distance)>spacingTolerance)continue;
                matched=true;
                if(Pt.Dot(direction,inputDirection)>0)forward=true;
            }
            if(matched&&!forward)return true;
        }
        return false;
    }
    /// <summary>
    /// Returns the first vertex lying within 1e-6 of a non-incident segment, endpoints included,
    /// with that segment's start; rings under four points are not checked.
    /// </summary>
    private static (int Vertex,int EdgeStart)? FirstVertexTouch(List<Pt> ring)
    {
        int n=ring.Count; if(n<4)return null;
        for(int vertex=0;vertex<n;++vertex)
        {
            for(int start=0;start<n;++start)
            {
                if(start==vertex||(start+1)%n==vertex)continue;
                var segStart=ring[start]; var segment=ring[(start+1)%n]-segStart;
                double lengthSquared=Pt.Dot(segment,segment); if(lengthSquared<=1e-18)continue;
                double t=Pt.Dot(ring[vertex]-segStart,segment)/lengthSquared;
                if(t<0||t>1)continue;
                if(Pt.Distance(ring[vertex],segStart+segment*t)<1e-6)return(vertex,start);
            }
        }
        return null;
    }

    /// <summary>
    /// The closing copy of intersection is dropped by RemoveTinyEdges; startIndex may equal count,
    /// hence the modulo.
    /// </summary>
    private static List<Pt> CandidateRing(List<Pt> ring, Pt intersection, int startIndex, int endIndex)
    {
        int count = ring.Count;
        var list = new List<Pt> { intersection };
        int index = startIndex % count;
        while (true)
        {
            list.Add(ring[index]);
            if (index == endIndex) break;
            index = (index + 1) % count;
        }
        list.Add(intersection);
        return RemoveTinyEdges(list);
    }

    /// <summary>
    /// Returns the pair with the lowest a, then lowest b; the last and first edges count as
    /// adjacent.
    /// </summary>
    private static (int EdgeA, int EdgeB, Pt Intersection)? FirstSelfIntersection(List<Pt> ring)
    {
        int count = ring.Count;
        if (count < 4) return null;
        for (int a = 0; a < count; ++a)
        {
            var p1 = ring[a];
            var p2 = ring[(a + 1) % count];
            for (int b = a + 1; b < count; ++b)
            {
                if (AreAdjacentEdges(a, b, count)) continue;
                var q1 = ring[b];
                var q2 = ring[(b + 1) % count];
                if (SegmentIntersection(p1, p2, q1, q2) is { } point)
                    return (a, b, point);
            }
        }
        return null;
    }

    private static bool AreAdjacentEdges(int a, int b, int count)
    {
        return a == b || (a + 1) % count == b || (b + 1) % count == a;
    }

    private static Pt? SegmentIntersection(Pt p, Pt p2, Pt q, Pt q2)
    {
        var r = p2 - p;
        var s = q2 - q;
        double denominator = Pt.Cross(r, s);
        if (Math.Abs(denominator) < 1e-9) return null;
        var qp = q - p;
        double t = Pt.Cross(qp, s) / denominator;
        double u = Pt.Cross(qp, r) / denominator;
        // Endpoint touches between adjacent boundary offsets are common and
        // should not erase a whole closed loop.  Only report a finite proper
        // crossing as a self-intersection.
        if (t <= 1e-6 || t >= 0.999999 ||
            u <= 1e-6 || u >= 0.999999) return null;
        return p + r * t;
    }

    /// <summary>
    /// Also drops a final point repeating the first, so rings never list their start twice.
    /// </summary>
    private static List<Pt> RemoveTinyEdges(List<Pt> points)
    {
        var result = new List<Pt>(points.Count);
        foreach (var point in points)
        {
            if (result.Count == 0 || Pt.Distance(result[^1], point) >= 1e-6)
                result.Add(point);
        }
        if (result.Count >= 2 && Pt.Distance(result[0], result[^1]) < 1e-6)
            result.RemoveAt(result.Count - 1);
        return result;
    }

    /// <summary>
    /// Distance 3 gives 0.06; 0.5 gives 0.01, raised to 0.025; 10 gives 0.2, lowered to 0.12.
    /// </summary>
    private static double SimplifyTolerance(double distance)
        => Math.Min(Math.Max(Math.Abs(distance) * 0.02, 0.025), 0.12);

    private static List<Pt> SimplifyJitter(List<Pt> polygon, double tolerance)
    {
        var result = RemoveTinyEdges(polygon);
        if (result.Count < 4) return result;
        // Each pass judges points against neighbours from the previous pass, so adjacent points
        // can drop together.
        for (int pass = 0; pass < 8; pass++)
        {
            bool changed = false;
            var next = new List<Pt>(result.Count);
            for (int i = 0; i < result.Count; i++)
            {
                if (ShouldDropJitterPoint(result[(i + result.Count - 1) % result.Count], result[i], result[(i + 1) % result.Count], tolerance))
                    changed = true;
                else next.Add(result[i]);
            }
            result = RemoveTinyEdges(next);
            if (!changed || result.Count < 4) break;
        }
        return result;
    }

    private static bool ShouldDropJitterPoint(Pt previous, Pt current, Pt next, double tolerance)
    {
        var a = current - previous;
        var b = next - current;
        var chord = next - previous;
        double aLength = a.Length, bLength = b.Length, chordLength = chord.Length;
        if (aLength <= 1e-6 || bLength <= 1e-6 || chordLength <= 1e-6)
            return true;

        // distance is current's height above the chord; dot is the cosine of the turn, where 0.985
        // is about 10 degrees and 0.85 about 32.
        double distance = Math.Abs(Pt.Cross(a, chord)) / chordLength;
        double dot = Pt.Dot(a, b) / (aLength * bLength);
        if (dot > 0.985 && distance <= tolerance) return true;

        if (dot < 0.85) return false;
        return Math.Min(aLength, bLength) <= tolerance * 0.35 && distance <= tolerance * 0.75;
    }

    /// <summary>
    /// The sum (x2 - x1)(y2 + y1) is the negated usual shoelace sum, so the square
    /// (0,0),(1,0),(1,1),(0,1) gives -1.
    /// </summary>
    private static double SignedArea(List<Pt> polygon)
    {
        double area = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
            area += (b.X - a.X) * (b.Y + a.Y);
        }
        return area * 0.5;
    }

    /// <summary>
    /// The point can lie outside both segments.
    /// </summary>
    private static Pt? LineIntersection(Pt p1, Pt p2, Pt p3, Pt p4)
    {
        double den = (p1.X - p2.X) * (p3.Y - p4.Y) - (p1.Y - p2.Y) * (p3.X - p4.X);
        if (Math.Abs(den) < 1e-9) return null;
        double t = ((p1.X - p3.X) * (p3.Y - p4.Y) - (p1.Y - p3.Y) * (p3.X - p4.X)) / den;
        return new Pt(p1.X + t * (p2.X - p1.X), p1.Y + t * (p2.Y - p1.Y));
    }
}
