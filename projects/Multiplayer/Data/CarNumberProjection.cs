namespace Multiplayer.Data {
    /// <summary>
    /// Where a car's body numbers fall in the camera image. Pure geometry, no OpenBVE types: the
    /// caller supplies the camera position, its forward, up and side vectors, and the tangents of
    /// half the horizontal and half the vertical field of view.
    /// </summary>
    public static class CarNumberProjection {
        /// <summary>
        /// A point further away than this is not projected.
        /// </summary>
        public const double MaximumDistance = 120.0;
        /// <summary>A point nearer the camera than this along its view is not projected.</summary>
        public const double NearestDistance = 1.0;

        /// <returns>False when the point is behind the camera, too near or too far off, in which case
        /// 'x' and 'y' may be meaningless. True gives where it falls in the image, within 'margin' of it.</returns>
        public static bool Project(double px, double py, double pz, double cx, double cy, double cz, double dx, double dy, double dz, double ux, double uy, double uz, double sx, double sy, double sz, double tanHalfHorizontal, double tanHalfVertical, double width, double height, double margin, out double x, out double y) {
            x = y = double.NaN;
            double vx = px - cx, vy = py - cy, vz = pz - cz;
            // The 120 m limit is straight-line distance, compared squared so no square root is
            // needed.
            if (vx * vx + vy * vy + vz * vz > MaximumDistance * MaximumDistance) return false;
            // Distance along the view, taking the forward vector as unit length.
            double depth = dx * vx + dy * vy + dz * vz;
            // never closer than a metre, so a point on top of the camera does not fill the screen
            if (depth < NearestDistance || tanHalfHorizontal <= 0 || tanHalfVertical <= 0) return false;
            double across = sx * vx + sy * vy + sz * vz, up = ux * vx + uy * vy + uz * vz;
            // For example, width 1920, tanHalfHorizontal 1, depth 10 and across 5 give x = 960 ×
            // 1.5 = 1440.
            x = 0.5 * width * (1.0 + across / (depth * tanHalfHorizontal));
            // Image y grows downward, so a point above the view centre gets a smaller y.
            y = 0.5 * height * (1.0 - up / (depth * tanHalfVertical));
            // 'margin' lets a point just off the image still count; x and y are set even when this
            // is false.
            return x >= -margin && x <= width + margin && y >= -margin && y <= height + margin;
        }
    }
}
