// Stand-in for the game's character animation (ZSyncAnimation, CharacterAnimEvent, the player's rig and
// animator controller): the player prefab's humanoid rig with bones named as its avatar names them,
// and an Animator running the game's base controller. Which state each layer is in is the game's
// animation data: the Animator holds it and a test may set it.
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    public static readonly int s_onGround = Animator.StringToHash("onGround");
    public static readonly int s_inWater = Animator.StringToHash("inWater");
    public static readonly int s_encumbered = Animator.StringToHash("encumbered");
    public static readonly int s_forwardSpeed = Animator.StringToHash("forward_speed");
    public static readonly int s_animatorFalling = Animator.StringToHash("falling");
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
}

/// <summary>Sets the character's animator parameters and shares them with the other peers (here: one peer).</summary>
public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;

    private void Awake()
    {
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>(true);
    }

    public void SetTrigger(string name) => m_animator?.SetTrigger(name);
    public void SetBool(int hash, bool value) => m_animator?.SetBool(hash, value);
    public void SetFloat(int hash, float value) => m_animator?.SetFloat(hash, value);
}

/// <summary>Receives the animation events of the character's clips, on the Animator's object.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;

    private void Awake()
    {
        if (m_character == null) m_character = GetComponentInParent<Character>();
    }

    /// <summary>The attack clip's hit moment: the current attack deals its hit.</summary>
    public void Hit() => (m_character as Humanoid)?.OnAttackTrigger();
}

public partial class FejdStartup
{
    private static readonly string[] s_baseStates = { "Movement", "Crouch", "Crossbow Blocking", "crossbow fire", "Dodge", "Jump", "Jump Loop", "Jump End", "In Water" };
    private static readonly string[] s_upperStates = { "None", "Changing equipment", "EquipExit", "Reload crossbow", "reload done" };

    /// <summary>The player's visual: a humanoid rig under an Animator that runs the game's controller.</summary>
    private static void AddPlayerRig(GameObject prefab)
    {
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(prefab.transform, false);
        Transform hips = Bone("Hips", visual.transform, new Vector3(0f, 1f, 0f));
        Transform chest = Bone("Chest", Bone("Spine", hips, new Vector3(0f, 0.1f, 0f)), new Vector3(0f, 0.15f, 0f));
        Transform upperChest = Bone("UpperChest", chest, new Vector3(0f, 0.15f, 0f));
        Bone("Head", Bone("Neck", upperChest, new Vector3(0f, 0.15f, 0f)), new Vector3(0f, 0.1f, 0f));
        Transform[] hands = new Transform[2];
        for (int side = 0; side < 2; side++)
        {
            string s = side == 0 ? "Left" : "Right";
            float x = side == 0 ? -1f : 1f;
            Transform arm = Bone(s + "UpperArm", Bone(s + "Shoulder", upperChest, new Vector3(0.08f * x, 0.1f, 0f)), new Vector3(0.1f * x, 0f, 0f));
            hands[side] = Bone(s + "Hand", Bone(s + "LowerArm", arm, new Vector3(0.28f * x, 0f, 0f)), new Vector3(0.25f * x, 0f, 0f));
            Bone(s + "Foot", Bone(s + "LowerLeg", Bone(s + "UpperLeg", hips, new Vector3(0.1f * x, -0.05f, 0f)), new Vector3(0f, -0.45f, 0f)), new Vector3(0f, -0.45f, 0f));
        }

        Animator animator = visual.AddComponent<Animator>();
        animator.avatar = new Avatar { name = "PlayerAvatar" };
        animator.runtimeAnimatorController = BuildPlayerController();
        visual.AddComponent<CharacterAnimEvent>();
        VisEquipment vis = prefab.AddComponent<VisEquipment>();
        vis.m_leftHand = hands[0];
        vis.m_rightHand = hands[1];
        prefab.AddComponent<ZSyncAnimation>().m_animator = animator;
        Player player = prefab.GetComponent<Player>();
        player.m_animator = animator;
        player.m_zanim = prefab.GetComponent<ZSyncAnimation>();
        player.m_visEquipment = vis;
        AddPlayerBody(player, visual, vis);
        HostLoop.MakePrefab(prefab);
    }

    /// <summary>A bone named as the avatar maps it (the HumanBodyBones name).</summary>
    private static Transform Bone(string name, Transform parent, Vector3 localPosition)
    {
        Transform bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = localPosition;
        return bone;
    }

    /// <summary>The game's player controller: the base layer's body states and the upper layer's equipment and reload states.</summary>
    private static RuntimeAnimatorController BuildPlayerController()
    {
        Dictionary<string, string> clips = new Dictionary<string, string>
        {
            { "Crossbow Blocking", "Crossbow Idle Block" }, { "crossbow fire", "Fire Crossbow" }, { "Reload crossbow", "Reload Crossbow" },
            { "Movement", "Idle" }, { "Jump", "Jump" }, { "Jump Loop", "Falling" },
        };
        RuntimeAnimatorController controller = new RuntimeAnimatorController { name = "PlayerController" };
        foreach ((string layer, string[] states) in new[] { ("Base Layer", s_baseStates), ("UpperBody", s_upperStates) })
        {
            RuntimeAnimatorController.Layer data = new RuntimeAnimatorController.Layer { m_name = layer };
            foreach (string state in states)
                data.m_states.Add(new RuntimeAnimatorController.State
                {
                    m_name = state, m_tag = state == "Dodge" ? "dodge" : "",
                    m_clip = clips.TryGetValue(state, out string clip) ? new AnimationClip { name = clip } : null,
                });
            controller.m_layers.Add(data);
        }
        foreach ((string name, AnimatorControllerParameterType type) in new[]
        {
            ("forward_speed", AnimatorControllerParameterType.Float), ("sideway_speed", AnimatorControllerParameterType.Float),
            ("crouching", AnimatorControllerParameterType.Bool), ("blocking", AnimatorControllerParameterType.Bool),
            ("statei", AnimatorControllerParameterType.Int), ("dodge", AnimatorControllerParameterType.Trigger),
            ("crossbow_fire", AnimatorControllerParameterType.Trigger), ("reload_crossbow", AnimatorControllerParameterType.Trigger),
            ("onGround", AnimatorControllerParameterType.Bool), ("inWater", AnimatorControllerParameterType.Bool),
            ("encumbered", AnimatorControllerParameterType.Bool), ("falling", AnimatorControllerParameterType.Bool),
        })
            controller.m_parameters.Add(new AnimatorControllerParameter { name = name, type = type });
        return controller;
    }
}
