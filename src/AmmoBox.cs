/*
 * Stores a round count for one ammo kind. A fresh spawn starts it at Rules.BoxRounds(Kind). The
 * count travels to other clients through the shared state pair and is kept as the item's save
 * value. Both the state and the save path raise a negative count to zero.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace HazardPay
{
    // A box of rounds for one ammo type.
    public class AmmoBox : HazardItem
    {
        public AmmoKind Kind;
        internal int Rounds;

        internal override string XmasPrefab => Assets.PrefabName(Kind) + "_Xmas";
        internal override bool HasState => true;
        internal override void GetState(out int a, out int b) { a = Rounds; b = (byte)Kind; }
        internal override void SetState(int a, int b) { Rounds = Mathf.Max(0, a); RefreshTips(); }
        protected override void InitFresh() { Rounds = Rules.BoxRounds(Kind); }

        public override int GetItemDataToSave() => Mathf.Max(0, Rounds);
        protected override void LoadSave(int saveData) => Rounds = Mathf.Max(0, saveData);

        public override void SetControlTipsForItem()
        {
            if (!IsLocalHolder || HUDManager.Instance == null) return;
            HUDManager.Instance.ChangeControlTipMultiple(new[] { $"{Catalog.Name(Kind)}: {Rounds} rounds" }, true, itemProperties);
        }
    }
}
