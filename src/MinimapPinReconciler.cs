/*
 * Keeps a link from each tracked grave id to one map death pin in static dictionaries.
 * TryLinkFromAddPin links a newly added pin to a nearby unlinked grave. Reconcile re-checks every
 * grave and adopts a nearby unlinked death pin. After a grace period it either drops a grave whose
 * world object is gone or adds a death pin itself. ApplyTierColors colors linked pins by list
 * position and puts a number label on each. PruneStaleLinks, subscribed once to the grave-list
 * change event, clears links, timers and labels of graves no longer listed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace FindTomb
{
    /// <summary>
    /// 추적 중인 무덤과 맵의 사망 핀을 주기적으로 대조해 연결하고,
    /// 일정 시간 동안 연결할 핀이 없으면 핀을 새로 만든다.
    /// </summary>
    public static class MinimapPinReconciler
    {
        /// <summary>
        /// Horizontal pairing radius, compared as a squared distance in IsCloseXZ.
        /// </summary>
        private const float MatchToleranceXZ = 2.0f;
        /// <summary>
        /// Seconds a grave may stay without a matching pin before Reconcile acts on it.
        /// </summary>
        private const float FallbackTimeoutSeconds = 8f;

        /// <summary>
        /// 핀 위에 순서 번호를 표시하는 전용 자식 UI의 가로/세로 크기.
        /// </summary>
        private static readonly Vector2 NumberLabelSize = new Vector2(28f, 28f);

        /// <summary>
        /// 아이콘과 겹치지 않도록 위쪽으로 약간 빼낸 상대 위치.
        /// </summary>
        private static readonly Vector2 NumberLabelOffset = new Vector2(0f, 2f);

        /// <summary>
        /// 핀 번호 라벨의 폰트 크기.
        /// </summary>
        private const int NumberLabelFontSize = 22;

        /// <summary>
        /// Per grave id: the linked pin, the time the grave was first seen without a pin, and the
        /// number label created under that pin.
        /// </summary>
        private static readonly Dictionary<ZDOID, Minimap.PinData> _linked = new Dictionary<ZDOID, Minimap.PinData>();
        private static readonly Dictionary<ZDOID, float> _unlinkedSince = new Dictionary<ZDOID, float>();
        private static readonly Dictionary<ZDOID, GameObject> _numberLabels = new Dictionary<ZDOID, GameObject>();
        private static bool _subscribed;
        private static bool _addingFallbackPin;

        /// <summary>
        /// Subscribes on the first TryLinkFromAddPin or Reconcile call; the flag keeps
        /// PruneStaleLinks from being added twice, and ResetForNewSession leaves the subscription
        /// in place.
        /// </summary>
        private static void EnsureSubscribed()
        {
            if (_subscribed)
                return;
            TombTrackerManager.OnGraveListChanged += PruneStaleLinks;
            _subscribed = true;
        }

        public static void TryLinkFromAddPin(Vector3 pos, Minimap.PinData pinData)
        {
            EnsureSubscribed();
            // A pin that Reconcile adds for one grave is linked there, not to another nearby one.
            if (_addingFallbackPin)
                return;
            var graves = TombTrackerManager.Current;
            // Links the pin to the first listed grave that has no pin yet and lies within the
            // radius; the pin's type is not checked, and a pin near no such grave is ignored.
            for (int i = 0; i < graves.Count; i++)
            {
                if (_linked.ContainsKey(graves[i].ZdoId))
                    continue;
                if (!IsCloseXZ(graves[i].Position, pos))
                    continue;
                _linked[graves[i].ZdoId] = pinData;
                _unlinkedSince.Remove(graves[i].ZdoId);
                return;
            }
        }

        /// <summary>
        /// Label objects are destroyed, not just forgotten, before their dictionary is emptied.
        /// </summary>
        public static void ResetForNewSession()
        {
            _linked.Clear();
            _unlinkedSince.Clear();
            foreach (var kv in _numberLabels)
            {
                if (kv.Value != null)
                    Object.Destroy(kv.Value);
            }
            _numberLabels.Clear();
        }

        public static void Reconcile()
        {
            EnsureSubscribed();
            if (Minimap.instance == null)
                return;

            var graves = TombTrackerManager.Current;
            List<ZDOID> purge = null;
            for (int i = 0; i < graves.Count; i++)
            {
                var record = graves[i];

                if (_linked.TryGetValue(record.ZdoId, out Minimap.PinData knownPin))
                {
                    // A link holds only while its pin is still in the map's pin list; once removed
                    // there, the grave can be matched again in the same pass.
                    if (knownPin != null && Minimap.instance.m_pins.Contains(knownPin))
                        continue;
                    _linked.Remove(record.ZdoId);
                }

                Minimap.PinData candidate = FindNearbyUnlinkedDeathPin(record.Position);
                if (candidate != null)
                {
                    _linked[record.ZdoId] = candidate;
                    _unlinkedSince.Remove(record.ZdoId);
                    continue;
                }

                // With Plugin calling this every two seconds, a grave first seen unmatched at time
                // t is skipped near t+2, t+4 and t+6 and handled near t+8, once the gap is no
                // longer under the timeout.
                if (!_unlinkedSince.TryGetValue(record.ZdoId, out float since))
                {
                    _unlinkedSince[record.ZdoId] = Time.time;
                    continue;
                }
                if (Time.time - since < FallbackTimeoutSeconds)
                    continue;

                // 이미 월드에서 사라진(회수된) 무덤이면 맵 핀을 새로 만들지 않고 추적만 해제한다.
                if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(record.ZdoId) == null)
                {
                    if (purge == null) purge = new List<ZDOID>();
                    purge.Add(record.ZdoId);
                    _unlinkedSince.Remove(record.ZdoId);
                    Plugin.Log.LogMessage($"[FindTomb] ZDO가 더 이상 존재하지 않음(이미 회수됨) - 추적 해제: {record.ZdoId}");
                    continue;
                }

                // The flag is cleared as soon as AddPin returns; the new pin is then linked to
                // this grave directly.
                _addingFallbackPin = true;
                Minimap.PinData pin = Minimap.instance.AddPin(
                    record.Position, Minimap.PinType.Death, "", true, false,
                    0L, default(Splatform.PlatformUserID));
                _addingFallbackPin = false;
                _linked[record.ZdoId] = pin;
                _unlinkedSince.Remove(record.ZdoId);
            }

            if (purge != null)
            {
                for (int i = 0; i < purge.Count; i++)
                {
                    TombTrackerManager.RemoveByZdoId(purge[i]);
                }
            }
        }

        /// <summary>
        /// 추적 중인 모든 무덤 핀의 색상과 번호를 목록 순서(1=가장 최근)에 맞춰 일괄 반영한다.
        /// </summary>
        public static void ApplyTierColors()
        {
            var graves = TombTrackerManager.Current;
            for (int i = 0; i < graves.Count; i++)
            {
                ZDOID id = graves[i].ZdoId;
                if (!_linked.TryGetValue(id, out Minimap.PinData pin))
                    continue;
                if (pin == null || pin.m_iconElement == null)
                    continue;
                // Color follows list index and the number is count minus index: with three graves,
                // index 0 is red with 3, index 1 pink with 2, index 2 orange with 1. Index 4 and
                // beyond show white.
                pin.m_iconElement.color = TombTier.GetColor(i);
                int rank = TombTier.DeathOrderRank(i, graves.Count);
                ApplyNumberLabel(id, pin, rank);
            }
        }

        /// <summary>
        /// 핀 UI 위에 순서 번호를 표시하는 전용 자식 UI(Text/Outline)를 핀별로 1개만 생성해 재사용하며, 번호만 갱신한다.
        /// </summary>
        private static void ApplyNumberLabel(ZDOID id, Minimap.PinData pin, int rank)
        {
            if (pin.m_uiElement == null)
                return;

            // A new label is made when none is stored, the stored one was destroyed, or its parent
            // is no longer this pin's current UI element; otherwise only the text changes.
            if (!_numberLabels.TryGetValue(id, out GameObject labelObject) || labelObject == null || labelObject.transform.parent != pin.m_uiElement)
            {
                labelObject = CreateNumberLabel(pin.m_uiElement);
                _numberLabels[id] = labelObject;
            }

            var text = labelObject.GetComponent<Text>();
            if (text != null)
                text.text = rank.ToString();
        }

        private static Font _numberLabelFont;

        /// <summary>
        /// Built on first use: an operating-system Arial font at the label size, or the built-in
        /// Arial resource if that returns null.
        /// </summary>
        private static Font GetNumberLabelFont()
        {
            if (_numberLabelFont != null)
                return _numberLabelFont;
            _numberLabelFont = Font.CreateDynamicFontFromOSFont("Arial", NumberLabelFontSize);
            if (_numberLabelFont == null)
                _numberLabelFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            return _numberLabelFont;
        }

        /// <summary>
        /// 핀의 루트(m_uiElement)의 상단 중앙 바로 위에 번호 라벨을 배치한다(앵커 (0.5, 1), 피벗 (0.5, 0)).
        /// </summary>
        private static GameObject CreateNumberLabel(RectTransform parent)
        {
            var go = new GameObject("FindTombPinNumber", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text), typeof(Outline));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            // Top-center anchor with a bottom-center pivot puts the label's lower edge on the
            // pin's top, and the offset lifts it 2 units further.
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = NumberLabelOffset;
            rt.sizeDelta = NumberLabelSize;

            var text = go.GetComponent<Text>();
            text.font = GetNumberLabelFont();
            text.fontSize = NumberLabelFontSize;
            text.fontStyle = FontStyle.Bold;
            text.color = Color.white;
            text.alignment = TextAnchor.MiddleCenter;
            // Overflow on both axes keeps wider numbers from being clipped by the 28 by 28 box;
            // raycasts are off so the label doesn't catch pointer input.
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.raycastTarget = false;

            var outline = go.GetComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1.2f, -1.2f);

            return go;
        }

        private static Minimap.PinData FindNearbyUnlinkedDeathPin(Vector3 pos)
        {
            List<Minimap.PinData> pins = Minimap.instance.m_pins;
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData pin = pins[i];
                // Returns the first death pin in map order that no grave holds and that lies
                // within the radius, so of two close candidates the earlier wins.
                if (pin.m_type != Minimap.PinType.Death)
                    continue;
                if (IsLinkedToOther(pin))
                    continue;
                if (IsCloseXZ(pos, pin.m_pos))
                    return pin;
            }
            return null;
        }

        private static bool IsLinkedToOther(Minimap.PinData pin)
        {
            // Compares references across every link, costing one pass over all linked graves per
            // call.
            foreach (var kv in _linked)
            {
                if (ReferenceEquals(kv.Value, pin))
                    return true;
            }
            return false;
        }

        private static bool IsCloseXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            // Height is ignored. Example: dx 1.5 and dz 1.5 give 4.5, above 2 * 2 = 4, so no
            // match; dx 1 and dz 1.5 give 3.25, which matches.
            return dx * dx + dz * dz <= MatchToleranceXZ * MatchToleranceXZ;
        }

        private static void PruneStaleLinks()
        {
            var graves = TombTrackerManager.Current;
            // Stale ids are collected first because a Dictionary cannot be changed while it is
            // being enumerated.
            var stale = new List<ZDOID>();
            foreach (var kv in _linked)
            {
                bool found = false;
                for (int i = 0; i < graves.Count; i++)
                {
                    if (graves[i].ZdoId == kv.Key) { found = true; break; }
                }
                if (!found) stale.Add(kv.Key);
            }
            for (int i = 0; i < stale.Count; i++)
            {
                _linked.Remove(stale[i]);
                _unlinkedSince.Remove(stale[i]);
                if (_numberLabels.TryGetValue(stale[i], out GameObject label))
                {
                    if (label != null)
                        Object.Destroy(label);
                    _numberLabels.Remove(stale[i]);
                }
            }
        }
    }
}
