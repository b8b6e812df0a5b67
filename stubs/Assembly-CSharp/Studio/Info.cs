// Stand-in for Studio.Info: the Studio catalogs (items, animations, maps, hand poses, accessory points), a small built-in set.
using System.Collections.Generic;
using UnityEngine;

namespace Studio
{
    public partial class Info : Singleton<Info>
    {
        public partial class LoadCommonInfo
        {
            public string name;
            public string fileName;
        }

        public partial class ItemLoadInfo : LoadCommonInfo
        {
            /// <summary>Animator state played when the item is animated (null = no animator).</summary>
            public string animeState;
            /// <summary>Stand-in mesh shape: "cube", "quad" or "cylinder".</summary>
            public string shape = "cube";
            public Vector3 size = Vector3.one;
        }

        public partial class AnimeLoadInfo : LoadCommonInfo
        {
            public string clip;
        }

        public partial class MapLoadInfo : LoadCommonInfo { }

        public partial class AccessoryPointInfo
        {
            public string key;
            public string name;
            public int group;
        }

        public Dictionary<int, Dictionary<int, Dictionary<int, ItemLoadInfo>>> dicItemLoadInfo =
            new Dictionary<int, Dictionary<int, Dictionary<int, ItemLoadInfo>>>();
        public Dictionary<int, Dictionary<int, Dictionary<int, AnimeLoadInfo>>> dicAnimeLoadInfo =
            new Dictionary<int, Dictionary<int, Dictionary<int, AnimeLoadInfo>>>();
        public Dictionary<int, MapLoadInfo> dicMapLoadInfo = new Dictionary<int, MapLoadInfo>();
        public Dictionary<int, AccessoryPointInfo> dicAccessoryPointInfo = new Dictionary<int, AccessoryPointInfo>();

        protected override void Awake()
        {
            base.Awake();
            LoadCatalogs();
        }

        public ItemLoadInfo GetItem(int group, int category, int no)
        {
            Dictionary<int, Dictionary<int, ItemLoadInfo>> g;
            Dictionary<int, ItemLoadInfo> c;
            ItemLoadInfo i;
            if (dicItemLoadInfo.TryGetValue(group, out g) && g.TryGetValue(category, out c) && c.TryGetValue(no, out i)) return i;
            return null;
        }

        public AnimeLoadInfo GetAnime(int group, int category, int no)
        {
            Dictionary<int, Dictionary<int, AnimeLoadInfo>> g;
            Dictionary<int, AnimeLoadInfo> c;
            AnimeLoadInfo i;
            if (dicAnimeLoadInfo.TryGetValue(group, out g) && g.TryGetValue(category, out c) && c.TryGetValue(no, out i)) return i;
            return null;
        }

        private void Item(int g, int c, int n, string name, string file, string shape, Vector3 size, string anime)
        {
            if (!dicItemLoadInfo.ContainsKey(g)) dicItemLoadInfo[g] = new Dictionary<int, Dictionary<int, ItemLoadInfo>>();
            if (!dicItemLoadInfo[g].ContainsKey(c)) dicItemLoadInfo[g][c] = new Dictionary<int, ItemLoadInfo>();
            dicItemLoadInfo[g][c][n] = new ItemLoadInfo { name = name, fileName = file, shape = shape, size = size, animeState = anime };
        }

        private void Anime(int g, int c, int n, string name, string clip)
        {
            if (!dicAnimeLoadInfo.ContainsKey(g)) dicAnimeLoadInfo[g] = new Dictionary<int, Dictionary<int, AnimeLoadInfo>>();
            if (!dicAnimeLoadInfo[g].ContainsKey(c)) dicAnimeLoadInfo[g][c] = new Dictionary<int, AnimeLoadInfo>();
            dicAnimeLoadInfo[g][c][n] = new AnimeLoadInfo { name = name, fileName = clip, clip = clip };
        }

        private void LoadCatalogs()
        {
            Item(0, 0, 0, "Cube", "p_cube", "cube", Vector3.one, null);
            Item(0, 0, 1, "Sphere", "p_sphere", "cube", Vector3.one, null);
            Item(0, 0, 2, "Cylinder", "p_cylinder", "cylinder", new Vector3(1f, 2f, 1f), null);
            Item(0, 1, 0, "Plane", "p_plane", "quad", new Vector3(10f, 1f, 10f), null);
            Item(0, 1, 1, "Wall", "p_wall", "cube", new Vector3(4f, 3f, 0.2f), null);
            Item(1, 0, 0, "Chair", "p_chair", "cube", new Vector3(0.5f, 0.9f, 0.5f), null);
            Item(1, 0, 1, "Table", "p_table", "cube", new Vector3(1.2f, 0.7f, 0.8f), null);
            Item(1, 1, 0, "Bed", "p_bed", "cube", new Vector3(1.4f, 0.5f, 2.1f), null);
            Item(1, 1, 1, "Electric fan", "p_fan", "cylinder", new Vector3(0.4f, 1.2f, 0.4f), "fan_rotate");
            Item(2, 0, 0, "Windmill", "p_windmill", "cylinder", new Vector3(1f, 4f, 1f), "windmill_spin");
            Item(2, 0, 1, "Flag", "p_flag", "quad", new Vector3(1f, 1f, 0.6f), "flag_wave");
            Item(2, 1, 0, "Candle", "p_candle", "cylinder", new Vector3(0.05f, 0.2f, 0.05f), null);

            Anime(0, 0, 0, "Stand", "stand_00");
            Anime(0, 0, 1, "Stand (hands on hips)", "stand_01");
            Anime(0, 1, 0, "Sit", "sit_00");
            Anime(0, 1, 1, "Sit (cross-legged)", "sit_01");
            Anime(1, 0, 0, "Walk", "walk_00");
            Anime(1, 0, 1, "Run", "run_00");
            Anime(1, 1, 0, "Wave", "wave_00");

            string[] maps = { "Classroom", "Rooftop", "Park", "Beach" };
            for (int i = 0; i < maps.Length; i++) dicMapLoadInfo[i] = new MapLoadInfo { name = maps[i], fileName = "map_" + maps[i].ToLowerInvariant() };

            string[] points = { "a_n_hair_pony", "a_n_hair_twin_L", "a_n_hair_twin_R", "a_n_hair_pin", "a_n_hair_pin_R",
                "a_n_headtop", "a_n_headfront", "a_n_head", "a_n_headside", "a_n_megane", "a_n_earL", "a_n_earR", "a_n_mouth",
                "a_n_neck", "a_n_bust_f", "a_n_bust_b", "a_n_nip_L", "a_n_nip_R", "a_n_waist_f", "a_n_waist_b", "a_n_leg_L",
                "a_n_knee_L", "a_n_ankle_L", "a_n_leg_R", "a_n_knee_R", "a_n_ankle_R", "a_n_arm_L", "a_n_elbo_L", "a_n_arm_R",
                "a_n_elbo_R", "a_n_hand_L", "a_n_hand_R", "a_n_kokan", "a_n_ana", "a_n_dan", "a_n_shoulder_L", "a_n_shoulder_R" };
            for (int i = 0; i < points.Length; i++)
            {
                int group = i <= 12 ? 0 : (i >= 20 && i <= 25 ? 2 : (i >= 26 && i <= 31 ? 3 : 1));
                dicAccessoryPointInfo[i] = new AccessoryPointInfo { key = points[i], name = points[i].Substring(4), group = group };
            }
        }
    }
}
