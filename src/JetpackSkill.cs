/*
 * Registers the jetpack skill once and exposes a level factor and a training call. Both return or
 * do nothing until Initialize has run.
 */
using SkillManager;
using UnityEngine;

namespace Cytanix
{
    internal static class JetpackSkill
    {
        internal const string Id = "VSR_Jetpack";
        private static Skill s_skill;

        internal static void Initialize()
        {
            // Repeated calls keep the first registration.
            if (s_skill != null) return;
            s_skill = new Skill(Id, "jetpack.png") { Configurable = false };
            s_skill.Name.English("Jetpack proficiency").Spanish("Propulsión");
            s_skill.Description
                .English("Improve through active jetpack flight. Up to 20% more flight speed and 25% less battery consumption. Does not increase the altitude limit.")
                .Spanish("Mejora al desplazarte con el jetpack. Hasta 20% más velocidad de vuelo y 25% menos consumo de baterías. No aumenta la altura máxima.");
        }

        internal static float Factor(Player player)
            => s_skill == null || player == null ? 0f : Mathf.Clamp01(player.GetSkillFactor(Id));

        internal static void Train(Player player)
        {
            // Each call raises the skill by 0.5. Before Initialize, or with a null player, it does
            // nothing.
            if (s_skill != null && player != null) player.RaiseSkill(Id, 0.5f);
        }
    }
}
