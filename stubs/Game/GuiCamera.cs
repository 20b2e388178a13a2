// Stand-in for the game: the third-person camera that follows the local player.
using UnityEngine;

public partial class GameCamera : UnityEngine.MonoBehaviour
{
    public static GameCamera instance;
    // How far behind the eye the camera is (0 or less: first person), and how far it may go.
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    // Leaning with what the player rides, smoothed more the further out the camera is.
    public bool m_shipCameraTilt = true;
    public float m_tiltSmoothnessShipMin = 0.1f;
    public float m_tiltSmoothnessShipMax = 0.5f;
    public Vector3 m_smoothedCameraUp = Vector3.up;
    public Vector3 m_smoothedCameraUpVel;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
    }

    // Puts the camera m_distance behind the player's eye (nearer where the ground is in the way), looking where the eye looks.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        bool onShip = player.GetStandingOnShip() != null || player.IsAttachedToShip();
        m_distance = Mathf.Clamp(m_distance, 0f, onShip ? m_maxDistanceBoat : m_maxDistance);
        Quaternion rot = player.m_eye != null ? player.m_eye.rotation : player.transform.rotation;
        ApplyCameraTilt(player, dt, ref rot);
        Vector3 eye = GetOffsetedEyePos();
        // The camera stays above the ground: looking up steeply, it comes in along the look until it is clear.
        float distance = Mathf.Max(0f, m_distance);
        if (Physics.Raycast(eye, rot * Vector3.back, out RaycastHit ground, distance + 0.3f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
        {
            distance = Mathf.Max(0f, ground.distance - 0.3f);
        }
        transform.position = eye - rot * Vector3.forward * distance;
        transform.rotation = rot;
    }

    // With ship tilt on, the camera's up follows whatever the player rides: the ship they stand on, else
    // what they control (a ridden creature). Otherwise, and with nothing ridden, the world's up.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ApplyCameraTilt(Player player, float dt, ref Quaternion rot)
    {
        Ship ship = player.GetStandingOnShip();
        IDoodadController controller = player.GetDoodadController();
        Component ridden = ship != null ? ship : controller != null ? controller.GetControlledComponent() : null;
        Vector3 up = m_shipCameraTilt && ridden != null ? ridden.transform.up : Vector3.up;
        float t = Mathf.Pow(Mathf.Clamp01((m_distance - m_minDistance) / (m_maxDistanceBoat - m_minDistance)), 2f);
        float smoothness = Mathf.Lerp(m_tiltSmoothnessShipMin, m_tiltSmoothnessShipMax, t);
        m_smoothedCameraUp = Vector3.SmoothDamp(m_smoothedCameraUp, up, ref m_smoothedCameraUpVel, smoothness, 99f, dt);
        rot = Quaternion.LookRotation(rot * Vector3.forward, m_smoothedCameraUp);
    }

    // Where the camera turns around, from the player's position: the eye.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Vector3 GetCameraBaseOffset(Player player)
    {
        return player.m_eye != null ? player.m_eye.position - player.transform.position : Vector3.zero;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Vector3 GetOffsetedEyePos()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return transform.position;
        }
        return player.transform.position + GetCameraBaseOffset(player);
    }
}
