using UnityEngine;

namespace Cytanix
{
    /// <summary>
    /// Sits on a held rifle's visual and remembers the visual's own local pose, so that a
    /// calibration offset is always applied over that pose instead of over the previous offset.
    /// </summary>
    internal sealed class RifleVisualCalibrationAnchor : MonoBehaviour
    {
        private bool _captured;
        private Vector3 _localPosition;
        private Quaternion _localRotation;
        private Vector3 _localScale;

        /// <summary>
        /// Records the local pose the first time only; later calls keep it.
        /// </summary>
        internal void EnsureCaptured()
        {
            if (_captured) return;
            _captured = true;
            _localPosition = transform.localPosition;
            _localRotation = transform.localRotation;
            _localScale = transform.localScale;
        }

        /// <summary>
        /// Sets the visual to the captured pose moved by position, turned by rotationEuler and
        /// scaled by scale.
        /// </summary>
        internal void Apply(Vector3 position, Vector3 rotationEuler, float scale)
        {
            EnsureCaptured();
            transform.localPosition = _localPosition + position;
            transform.localRotation = _localRotation * Quaternion.Euler(rotationEuler);
            transform.localScale = _localScale * scale;
        }

        internal string GetActualTransformString()
        {
            return "localPosition=" + transform.localPosition.ToString("F3")
                + " localRotation=" + transform.localRotation.eulerAngles.ToString("F3")
                + " localScale=" + transform.localScale.ToString("F3");
        }
    }
}
