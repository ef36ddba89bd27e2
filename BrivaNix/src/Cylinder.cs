/*
 * Builds a wireframe cylinder as lines through the Lines base: a ring at the bottom height, a ring
 * at the top height, and a vertical edge at each ring vertex. The ring lies in the X-Z plane
 * around the origin, and the heights lie on Y. Setting the radius or either height to a new value
 * clears and rebuilds all lines.
 */
using OpenTK;
using System;

namespace BrivaNix
{
    public class Cylinder : Lines
    {
        private float _radius = 0.0f;
        private float _heightTop = 0.0f;
        private float _heightBottom = 0.0f;
        /// <summary>
        /// Stored as a double so the loop counter and angle math need no casts; 16 gives 16
        /// segments per ring and 48 lines in all.
        /// </summary>
        private double _cylinderFaceAmount = 16.0d; //cnt of edges around the cylinder
        Vector4 Color = new Vector4(0.8f, 0.8f, 0.0f, 1.0f);

        public Cylinder(float radius, float bottomHeight, float topHeight, bool visible) :
            base(visible)
        {
            _radius = radius;
            _heightBottom = bottomHeight;
            _heightTop = topHeight;
            UpdateVertices();
        }

        #region Properties

        public override float Width => 1.8f;

        public float Radius
        {
            get => _radius;
            set
            {
                if (value != _radius)
                {
                    _radius = value;
                    UpdateVertices();
                }
            }
        }

        public float TopHeight
        {
            get => _heightTop;
            set
            {
                if (value != _heightTop)
                {
                    _heightTop = value;
                    UpdateVertices();
                }
            }
        }

        public float BottomHeight
        {
            get => _heightBottom;
            set
            {
                if (value != _heightBottom)
                {
                    _heightBottom = value;
                    UpdateVertices();
                }
            }
        }

        #endregion

        private void UpdateVertices()
        {
            // Clearing first keeps a rebuild from stacking new lines on top of the previous shape.
            Clear();

            for (double i = 0; i < _cylinderFaceAmount; i++)
            {
                // Step i joins the vertex at angle i/16 of a full turn to the next one. At i = 15,
                // i + 1 = 16 gives 2π, which closes the ring at the first vertex.
                float x1 = _radius * (float)Math.Cos(2 * Math.PI * i / _cylinderFaceAmount);
                float y1 = _radius * (float)Math.Sin(2 * Math.PI * i / _cylinderFaceAmount);
                float x2 = _radius * (float)Math.Cos(2 * Math.PI * (i + 1) / _cylinderFaceAmount);
                float y2 = _radius * (float)Math.Sin(2 * Math.PI * (i + 1) / _cylinderFaceAmount);

                AddLine(
                    new Vector3(x1, _heightBottom, y1),
                    new Vector3(x2, _heightBottom, y2),
                    Color
                    );

                AddLine(
                    new Vector3(x1, _heightTop, y1),
                    new Vector3(x2, _heightTop, y2),
                    Color
                    );

                // One vertical edge per step, at the step's starting vertex, so every ring vertex
                // gets exactly one.
                AddLine(
                    new Vector3(x1, _heightBottom, y1),
                    new Vector3(x1, _heightTop, y1),
                    Color
                    );
            }
        }
    }
}
