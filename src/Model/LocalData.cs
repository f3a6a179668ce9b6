/*
 * Plain holder of key, knob, profile and active-action ids with starting values.
 */
using System.Text.Json;

namespace ObdaRia.Model
{
    public class LocalData
    {
        public int key_id = 0;
        public int knob_id = 0;
        public int profile_id = 3;
        public int active_action_id = -1;
    }
}
