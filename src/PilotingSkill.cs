/*
 * Registers the piloting skill once and offers a 0–1 level factor and a training call. Both are
 * inert until Initialize has run.
 */
using SkillManager;
using UnityEngine;

namespace Cytanix
{
    internal static class PilotingSkill
    {
        internal const string Id = "VSR_Piloting";
        private static Skill s_skill;

        internal static void Initialize()
        {
            // Later calls keep the skill created by the first call.
            if (s_skill != null) return;
            s_skill = new Skill(Id, "pilot.png") { Configurable = false };
            s_skill.Name.English("Piloting").Spanish("Pilotaje");
            s_skill.Description
                .English("Improve by actively flying ships. Up to 20% more forward speed and 25% better acceleration, braking and turning.")
                .Spanish("Mejora al desplazarte pilotando naves. Hasta 20% más velocidad de avance y 25% más aceleración, frenado y respuesta al girar.");
        }

        internal static float Factor(Player player)
            => s_skill == null || player == null ? 0f : Mathf.Clamp01(player.GetSkillFactor(Id));

        internal static void Train(Player player)
        {
            // Adds 0.5 per call, and nothing when the skill or player is missing.
            if (s_skill != null && player != null) player.RaiseSkill(Id, 0.5f);
        }
    }
}
