using UnityEngine;

namespace ElriTec.World
{
	/// <summary>
	/// Authored city pad footprint (centre, extents, corner radius, blend, elevation) and road dimensions.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class WTCity1FoundationAnchor : MonoBehaviour
	{
		public Vector2 centre = new Vector2(900f, 2500f);
		public Vector2 pad = new Vector2(420f, 340f);
		public float cornerRadius = 50f;
		public float blend = 120f;
		/// <summary>
		/// targetElevation is only meaningful when hasTargetElevation is set; otherwise 0 can't be
		/// told apart from unset.
		/// </summary>
		public float targetElevation;
		public bool hasTargetElevation;
		public float plazaWidth = 140f;
		public float mainWidth = 10f;
		public float secondaryWidth = 6.5f;
		public float shoulder = 8f;
		public float outboundLength = 1250f;
	}

	/// <summary>
	/// Authored road strip: usable width, falloff width and whether it is a primary route.
	/// </summary>
	public sealed class WTCity1Road : MonoBehaviour
	{
		public float usableWidth = 8f;
		public float feather = 8f;
		public bool primary = true;
	}

	/// <summary>
	/// Box-collider area for crowd population; the collider bounds are exposed as `WorldBounds`.
	/// </summary>
	[DisallowMultipleComponent]
	[RequireComponent(typeof(BoxCollider))]
	public sealed class WTCityPopulatorArea : MonoBehaviour
	{
		public Bounds WorldBounds
		{
			get
			{
				BoxCollider box = GetComponent<BoxCollider>();
				// Without the collider the fallback is a 1-unit box at the transform position.
				return box != null ? box.bounds : new Bounds(transform.position, Vector3.one);
			}
		}

		/// <summary>
		/// Runs when the component is added or reset in the editor. RequireComponent puts the
		/// collider there first.
		/// </summary>
		void Reset()
		{
			BoxCollider b = GetComponent<BoxCollider>();
			b.isTrigger = true;
			b.size = new Vector3(16f, 4f, 16f);
		}

		void OnDrawGizmos()
		{
			BoxCollider b = GetComponent<BoxCollider>();
			if (b == null)
			{
				return;
			}

			Gizmos.color = new Color(0.30f, 0.75f, 0.45f, 0.25f);
			// Gizmos are drawn in local space so the box follows the transform's rotation and
			// scale; Gizmos.matrix is not restored afterwards.
			Gizmos.matrix = transform.localToWorldMatrix;
			Gizmos.DrawCube(b.center, b.size);
			Gizmos.color = new Color(0.40f, 0.90f, 0.50f, 0.95f);
			Gizmos.DrawWireCube(b.center, b.size);
		}
	}

	/// <summary>
	/// Marks a road root with its importance. Data-only.
	/// </summary>
	[AddComponentMenu("Wandering Tales/City Road Profile")]
	public sealed class WTCityRoadProfile : MonoBehaviour
	{
		public WTCityRoadImportance importance;
	}

	/// <summary>
	/// Forbidden-spawn volume. The box collider is the `Contains` footprint.
	/// </summary>
	[DisallowMultipleComponent]
	[RequireComponent(typeof(BoxCollider))]
	public sealed class WTNoSpawnVolume : MonoBehaviour
	{
		void Reset()
		{
			GetComponent<BoxCollider>().isTrigger = true;
		}

		/// <summary>World-space containment test against the authored box footprint.</summary>
		public bool Contains(Vector3 worldPoint)
		{
			BoxCollider box = GetComponent<BoxCollider>();
			if (box == null)
			{
				return false;
			}

			// Testing in the collider's local space keeps the check correct for a rotated or
			// scaled object. Points on the faces count as inside.
			Vector3 local = transform.InverseTransformPoint(worldPoint) - box.center;
			Vector3 half = box.size * 0.5f;
			return Mathf.Abs(local.x) <= half.x
				&& Mathf.Abs(local.y) <= half.y
				&& Mathf.Abs(local.z) <= half.z;
		}

		void OnDrawGizmos()
		{
			BoxCollider b = GetComponent<BoxCollider>();
			if (b == null)
			{
				return;
			}

			Gizmos.color = new Color(0.85f, 0.25f, 0.20f, 0.35f);
			Gizmos.matrix = transform.localToWorldMatrix;
			Gizmos.DrawCube(b.center, b.size);
			Gizmos.color = new Color(0.90f, 0.30f, 0.20f, 0.90f);
			Gizmos.DrawWireCube(b.center, b.size);
		}
	}
}
