/*
 * Builds a smooth curve through a list of 2D control points with a Catmull-Rom style cubic. It
 * samples each segment at a fixed count and stores the samples along with unit forward tangents.
 * ComputePath must be called after controlPoints is filled; with fewer than two control points,
 * pathPoints and pathTangents keep whatever they held before.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.UI.Markers {
    public class SplinePath
    {
        public SplinePath()
        {
            tension = 0.5f;
            controlPoints = new List<Vector2>();
        }

        public List<Vector2> controlPoints { get; private set; }

        /// <summary>
        /// Multiplies the whole polynomial in ComputeSpline; at the default 0.5 the curve passes
        /// through the control points.
        /// </summary>
        public float tension { get; set; }

        public Vector2[] pathPoints { get; private set; }

        public Vector2[] pathTangents { get; private set; }

        /// <summary>
        /// With n control points and k points per segment, this produces (n-1)*(k-1)+1 samples.
        /// Example: 3 points and k=5 give two segments, each sampled at t = 0, 0.25, 0.5 and 0.75,
        /// plus the final point, for 9 in all.
        /// </summary>
        public void ComputePath(int p_pointPerSegment)
        {
            int totalControl = controlPoints.Count;

            if (controlPoints.Count >= 2)
            {
                List<Vector2> _collectPoints = new List<Vector2>();

                Vector2 _deltaControl = controlPoints[totalControl - 1] - controlPoints[totalControl - 2];
                float deltaTime = 1f / (float)(p_pointPerSegment - 1);

                // Phantom end points give the end segments four points to work with: the first is
                // p0 reflected away from p1 (2*p0 - p1), and the last extends the final segment by
                // its own length.
                Vector2 _firstControl = 2 * controlPoints[0] - controlPoints[1];
                Vector2 lastControl = controlPoints[totalControl - 1] + _deltaControl;

                // The phantoms are inserted only to build the array and are removed again, leaving
                // controlPoints as the caller set it.
                controlPoints.Insert(0, _firstControl);
                controlPoints.Add(lastControl);
                Vector2[] _points = controlPoints.ToArray();
                controlPoints.RemoveAt(0);
                controlPoints.RemoveAt(controlPoints.Count - 1);

                Vector4 _controlXs = Vector4.zero;
                Vector4 _controlYs = Vector4.zero;
                for (int i = 1; i < _points.Length - 2; i++)
                {
                    _controlXs[0] = _points[i - 1].x;
                    _controlXs[1] = _points[i + 0].x;
                    _controlXs[2] = _points[i + 1].x;
                    _controlXs[3] = _points[i + 2].x;

                    _controlYs[0] = _points[i - 1].y;
                    _controlYs[1] = _points[i + 0].y;
                    _controlYs[2] = _points[i + 1].y;
                    _controlYs[3] = _points[i + 2].y;

                    _collectPoints.Add(_points[i + 0]);

                    float _time = deltaTime;

                    for (int j = 1; j < (p_pointPerSegment - 1); j++)
                    {
                        Vector2 _splinePoint = Vector2.zero;
                        _splinePoint.x = ComputeSpline(_time, tension, _controlXs);
                        _splinePoint.y = ComputeSpline(_time, tension, _controlYs);
                        _collectPoints.Add(_splinePoint);

                        _time += deltaTime;
                    }
                }

                _collectPoints.Add(_points[_points.Length - 2]);
                pathPoints = _collectPoints.ToArray();

                List<Vector2> _collectTangents = new List<Vector2>();
                for (int i = 0; i < pathPoints.Length - 1; i++)
                {
                    _collectTangents.Add((pathPoints[i + 1] - pathPoints[i]).normalized);
                }
                // The last sample has no successor, so it takes the direction of the final control
                // segment.
                _collectTangents.Add(_deltaControl.normalized);
                pathTangents = _collectTangents.ToArray();

            }
        }

        /// <summary>
        /// Evaluates one coordinate at u in [0,1] between p_controls[1] and p_controls[2]; with
        /// tension 0.5, u=0 gives p_controls[1] and u=1 gives p_controls[2].
        /// </summary>
        float ComputeSpline(float p_u, float p_tension, Vector4 p_controls)
        {
            float _u2 = p_u * p_u;
            float _u3 = p_u * _u2;
            float _result = p_tension * ((2.0f * p_controls[1])
                            + (p_u * (p_controls[2] - p_controls[0]))
                            +
                             (_u2 * (2.0f * p_controls[0] - 5.0f * p_controls[1] + 4 * p_controls[2] - p_controls[3]))
                            +
                            (_u3 * (3.0f * p_controls[1] - 3.0f * p_controls[2] + p_controls[3] - p_controls[0])));

            return _result;
        }
    }
}
