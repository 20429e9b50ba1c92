/*
 * Holds a preview camera's distance and look-at height and changes them for whole-model framing, a
 * face close-up, panning and wheel zoom. Span turns the current distance into world units across
 * the viewport height, which Pan and Zoom use to turn pixel and pointer movement into height
 * changes.
 */
using System;

internal sealed class PreviewCameraRig {
    const double HalfFieldOfView = 0.30543261909900765;

    public double Distance = 245;
    public double Height = 65;
    public bool Whole = true;

    public void Full(double width, double height) {
        Whole = true;
        Height = 65;
        Distance = Math.Max(215, Math.Min(490, 76 * Math.Max(0.4, width / Math.Max(1, height)) / Math.Tan(HalfFieldOfView)));
    }

    public void Face() {
        Whole = false;
        Height = 122;
        Distance = 53;
    }

    public void Move(double height) {
        Whole = false;
        Height = Math.Max(3, Math.Min(145, height));
    }

    public double Span(double width, double height) {
        return 2 * Distance * Math.Tan(HalfFieldOfView) * Math.Max(1, height) / Math.Max(1, width);
    }

    public void Zoom(int delta, double pointerY, double width, double height) {
        Whole = false;
        double before = Span(width, height);
        // Each 120-unit wheel delta scales distance by 0.86, clamped to 38..500; the height shift
        // keeps the point under the pointer roughly in place, e.g. a pointer at mid-height (0.5)
        // shifts nothing.
        Distance = Math.Max(38, Math.Min(500, Distance * Math.Pow(0.86, delta / 120d)));
        double after = Span(width, height);
        Move(Height + (Math.Max(0, Math.Min(1, pointerY / Math.Max(1, height))) - 0.5) * (after - before));
    }

    public void Pan(double pixels, double width, double height) {
        Move(Height + pixels * Span(width, height) / Math.Max(1, height));
    }
}
