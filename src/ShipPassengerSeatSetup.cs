/*
 * Builds and keeps a ship's passenger seats. Awake finds or creates the root child and, for each
 * entry of SeatLocalPositions, a seat child with a box collider, an attach point and a configured
 * Chair, reusing any child that already has that name. ApplyPose places every seat from a named
 * anchor or from the position arrays. Update reapplies the pose only when ShipFlight's flying
 * state differs from the pose applied last. The seat array is filled once in Awake, so later
 * changes to SeatLocalPositions neither add nor remove seats.
 */
using UnityEngine;

namespace Cytanix
{
    /// <summary>
    /// Builds the passenger seats of a ship under SeatRootName: one game Chair per entry of
    /// SeatLocalPositions, each with its own box collider on the interaction layer. With
    /// FollowShipFlightPose the seats move to the flight set while the ship flies and back on
    /// landing.
    /// </summary>
    public class ShipPassengerSeatSetup : MonoBehaviour
    {
        public bool EnableSeats = true;
        public string SeatRootName = "passenger_seats";
        public string SeatNamePrefix = "Passenger seat";
        public bool FollowShipFlightPose = true;
        public bool PreferSeatAnchors = true;
        public string SeatGroundAnchorNamePrefix = "seat_ground_";
        public string SeatFlightAnchorNamePrefix = "seat_flight_";
        public Vector3[] SeatLocalPositions = new Vector3[0];
        public Vector3[] SeatLocalEulerAngles = new Vector3[0];
        public Vector3[] SeatFlightLocalPositions = new Vector3[0];
        public Vector3[] SeatFlightLocalEulerAngles = new Vector3[0];
        public Vector3 SeatColliderCenter = new Vector3(0f, 0.5f, 0f);
        public Vector3 SeatColliderSize = new Vector3(0.65f, 1f, 0.65f);
        public Vector3 SeatAttachLocalPosition = Vector3.zero;
        public Vector3 SeatDetachOffset = new Vector3(0f, 0f, -0.85f);
        public float UseDistance = 1.35f;
        public string AttachAnimation = "attach_chair";
        public string InteractionLayerName = "piece_nonsolid";

        /// <summary>
        /// Stays empty when seats are off or no positions are set, and Update then returns at once.
        /// </summary>
        private Transform[] m_seats = new Transform[0];
        private ShipFlight m_flight;
        /// <summary>
        /// The pose applied last; it starts false because Awake applies the ground pose.
        /// </summary>
        private bool m_flightPose;

        private void Awake()
        {
            m_flight = GetComponent<ShipFlight>();
            if (!EnableSeats || SeatLocalPositions == null)
                return;

            Transform root = transform.Find(SeatRootName);
            if (root == null)
            {
                root = new GameObject(SeatRootName).transform;
                root.SetParent(transform, false);
            }

            // NameToLayer gives -1 for an unknown name, and EnsureSeat then leaves the seat on its
            // current layer.
            int layer = LayerMask.NameToLayer(InteractionLayerName);
            m_seats = new Transform[SeatLocalPositions.Length];
            for (int i = 0; i < m_seats.Length; i++)
                m_seats[i] = EnsureSeat(root, SeatNamePrefix + " " + (i + 1), layer);

            ApplyPose(false);
        }

        private Transform EnsureSeat(Transform root, string seatName, int layer)
        {
            Transform seat = root.Find(seatName);
            if (seat == null)
            {
                seat = new GameObject(seatName).transform;
                seat.SetParent(root, false);
            }

            if (layer >= 0)
                seat.gameObject.layer = layer;

            BoxCollider collider = seat.GetComponent<BoxCollider>() ?? seat.gameObject.AddComponent<BoxCollider>();
            collider.center = SeatColliderCenter;
            collider.size = SeatColliderSize;

            Transform attach = seat.Find("attach");
            if (attach == null)
            {
                attach = new GameObject("attach").transform;
                attach.SetParent(seat, false);
            }
            attach.localPosition = SeatAttachLocalPosition;

            Chair chair = seat.GetComponent<Chair>() ?? seat.gameObject.AddComponent<Chair>();
            chair.m_name = seatName;
            chair.m_attachPoint = attach;
            chair.m_detachOffset = SeatDetachOffset;
            chair.m_attachAnimation = AttachAnimation;
            chair.m_useDistance = UseDistance;
            chair.m_inShip = true;
            return seat;
        }

        private void Update()
        {
            if (!FollowShipFlightPose || m_flight == null || m_seats.Length == 0)
                return;

            bool flying = m_flight.IsFlying();
            // Comparing with the last applied pose reapplies anchors and arrays only on a change,
            // for example once on takeoff and once on landing.
            if (flying != m_flightPose)
                ApplyPose(flying);
        }

        /// <summary>
        /// A named anchor wins when PreferSeatAnchors is on and the child exists; otherwise the
        /// arrays give the seat's place in the ship. A flight set missing an entry keeps the ground
        /// one for that seat.
        /// </summary>
        private void ApplyPose(bool flying)
        {
            m_flightPose = flying;
            for (int i = 0; i < m_seats.Length; i++)
            {
                Transform seat = m_seats[i];
                if (seat == null)
                    continue;

                // Anchors also count from 1, so seat index 0 in flight looks for "seat_flight_1"
                // with the default prefix. The search runs depth first through the whole ship, not
                // only the seat root.
                string anchorName = (flying ? SeatFlightAnchorNamePrefix : SeatGroundAnchorNamePrefix) + (i + 1);
                Transform anchor = PreferSeatAnchors ? Utils.FindChild(transform, anchorName, Utils.IterativeSearchType.DepthFirst) : null;
                if (anchor != null)
                {
                    // The anchor's world pose is copied as it stands at this moment, and the
                    // arrays are then ignored for this seat.
                    seat.SetPositionAndRotation(anchor.position, anchor.rotation);
                    continue;
                }

                bool useFlight = flying && SeatFlightLocalPositions != null && i < SeatFlightLocalPositions.Length;
                // SeatLocalPositions[i] is in range because m_seats took its length from that
                // array in Awake.
                Vector3 position = useFlight ? SeatFlightLocalPositions[i] : SeatLocalPositions[i];
                Vector3[] angles = useFlight ? SeatFlightLocalEulerAngles : SeatLocalEulerAngles;
                // A missing angle gives no rotation. With two flight positions but one flight
                // angle, for example, seat 2 flies with the ship's own rotation.
                Vector3 euler = angles != null && i < angles.Length ? angles[i] : Vector3.zero;
                // Setting world values through the ship's transform places the seat relative to
                // the ship itself, whatever offset the root child has.
                seat.SetPositionAndRotation(transform.TransformPoint(position), transform.rotation * Quaternion.Euler(euler));
            }
        }
    }
}
