/*
 * Checks push-out distances that move a point clear of a capsule given by two ends, a radius and a
 * margin, with System.Numerics vectors: rear, arm, foot and back pushes, a panel offset blend and
 * a shoulder weight.
 */
using System.Numerics;
using static RiskOfInvincible.Survivors.Invincible.CapeContactMath;

namespace Invincible.Tests;

public class CapeContactMathTests
{
    static readonly Vector3 O = Vector3.Zero, Y = Vector3.UnitY;
    static Vector3 V(float x, float y, float z) => new(x, y, z);
    static float Rear(float x, float y, float z, bool across = false) => RearPush(V(x, y, z), O, Y, .1f, .05f, across);

    [Fact]
    public void RearPushSurfaceFadeAndCap()
    {
        // On the axis of the capsule from 0 to y 1, the push is .15, the radius plus the margin. A
        // point 1 along +z gets .35, and a point .2 along -z gets 0.
        Equal(.15f, Rear(0f, .5f, 0f), 5);
        Equal(.35f, Rear(0f, .5f, 1f), 5);
        Equal(0f, Rear(0f, .5f, -.2f));
        // A point .125 off to the side gets the circle depth sqrt(.15² - .125²), about .083,
        // halved by the side fade. Just past the top end at y 1.1, it gets the sphere cap
        // sqrt(.15² - .1²).
        Equal(.5f * MathF.Sqrt(.15f * .15f - .125f * .125f), Rear(.125f, .5f, 0f), 5);
        Equal(MathF.Sqrt(.15f * .15f - .1f * .1f), Rear(0f, 1.1f, 0f), 5);
        Equal(.15f, Rear(5f, .5f, 0f, true), 5);
        Equal(0f, Rear(5f, .5f, 0f));
        Equal(0f, Rear(float.NaN, .5f, 0f));
        Equal(0f, RearPush(O, O, Y, 0f, .05f, false));
        Equal(0f, RearPush(O, O, Y, .1f, 0f, false));
    }

    [Fact]
    public void RearPushHandlesTiltedAndEndOnSegments()
    {
        // A capsule along y = z has its rear surface r * sqrt(2) behind the axis.
        Equal(.15f * MathF.Sqrt(2f), RearPush(V(0f, .5f, .5f), O, V(0f, 1f, 1f), .1f, .05f, false), 4);
        // End-on in X/Y: a sphere around the rear-most end, whichever end that is.
        Equal(MathF.Sqrt(.15f * .15f - .05f * .05f), RearPush(V(.05f, 0f, 0f), O, V(0f, 0f, .5f), .1f, .05f, false), 5);
        Equal(.15f, RearPush(O, V(0f, 0f, .5f), O, .1f, .05f, false), 5);
    }

    [Fact]
    public void ArmRejectAndFootBlend()
    {
        Equal(0f, ArmPush(V(0f, .5f, 1f), O, Y, .1f, .05f));
        Equal(.25f, ArmPush(V(0f, 0f, .1f), O, O, .1f, .05f), 5);
        var side = V(5f, .5f, 0f);
        // The last argument fades the side push linearly from .165 at 0 to 0 at 1, while a point
        // on the axis still gets .15 at 2.
        Equal(.165f, FootPush(side, O, Y, 0f), 5);
        Equal(.0825f, FootPush(side, O, Y, .5f), 5);
        Equal(0f, FootPush(side, O, Y, 1f));
        Equal(.15f, FootPush(V(0f, .5f, 0f), O, Y, 2f), 5);
    }

    [Fact]
    public void BackPushShrinksAndCapsWithResting()
    {
        Equal(.014f, BackPush(O, O, 0f), 5);
        Equal(.095f, BackPush(V(.04f, 0f, 1f), O, 0f), 5);
        Equal(.02f, BackPush(V(0f, 0f, 1f), O, 1f), 5);
        Equal(0f, BackPush(V(0f, 0f, -1f), O, 0f));
        Equal(0f, BackPush(V(.05f, 0f, 1f), O, 1f));
        InRange(BackPush(V(.05f, 0f, 1f), O, 0f), .01f, .09f);
    }

    [Fact]
    public void PanelBlendAndShoulderWeight()
    {
        Equal(1f, UpperPanelOffset(-1f, 2f, 4f, .5f));
        Equal(1.5f, UpperPanelOffset(0f, 2f, 4f, .5f));
        Equal(2f, UpperPanelOffset(1f, 2f, 4f, .5f));
        Equal(1f, GroundShoulderWeight(V(.2f, 1.45f, -.12f)));
        Equal(1f, GroundShoulderWeight(V(-.2f, 1.45f, -.12f)));
        foreach (var p in new[] { V(.2f, 1.45f, .12f), V(.2f, 1.7f, -.12f), V(.2f, 1.2f, -.12f), V(.05f, 1.45f, -.12f) })
            Equal(0f, GroundShoulderWeight(p));
    }
}
