/*
 * One numbered profile of a device. It owns one KeyCfg per key and keeps each key's profile id and
 * key id in step with its own id and list position.
 */
using ObdaRia.Comunication;
using ObdaRia.Properties;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Security.Policy;

namespace ObdaRia.Model
{
	using System.Collections.Generic;
	using ObdaRia.Comunication;
	using ObdaRia.Properties;

	public class Profile
	{
		private Device Dev;
		public string Name;
		public int Id;

		public override string ToString()
		{
			if (this.Name != null)
			{
				return Resource.Profile + " " + this.Id + " - " + this.Name;
			}
			return Resource.Profile + " " + this.Id;
		}

		/// <summary>
		/// Slot i always holds key id i + 1; GetKey and SwapKeys index by that rule.
		/// </summary>
		private List<KeyCfg> KeyCfgs = new List<KeyCfg>();
		private int NumOfKeys;

		public Profile(Device dev, int profileId, int numOfKeys)
		{
			this.Dev = dev;
			this.Id = profileId;
			this.NumOfKeys = numOfKeys;
			for (int i = 0; i < numOfKeys; i++)
			{
				KeyCfg keyCfg = new KeyCfg(this, i + 1, profileId, dev);
				this.KeyCfgs.Add(keyCfg);
			}
		}

		public void EachKeyDo(System.Action<KeyCfg> onEachKey)
		{
			foreach (KeyCfg keyCfg in this.KeyCfgs)
			{
				onEachKey(keyCfg);
			}
		}

		public KeyCfg GetKey(int key_id)
		{
			// Ids are 1-based, so 0 or NumOfKeys + 1 give null.
			if (key_id >= 1 && key_id <= this.NumOfKeys)
			{
				return this.KeyCfgs[key_id-1];
			}
			return null;
		}

		public Device GetDev()
		{
			return this.Dev;
		}


        public void SetProfileId(int profileId)
        {
			this.Id = profileId;
			// Each key is given the new id, so no key keeps the old profile id.
			foreach (KeyCfg keyCfg in this.KeyCfgs)
			{
				keyCfg.SetProfileId(profileId);
			}
		}

		public bool SwapKeys(int keyIdA, int keyIdB)
		{
			if (keyIdA == keyIdB)
			{
				return false;
			}

			if (keyIdA < 1 || keyIdB < 1 || keyIdA > this.NumOfKeys || keyIdB > this.NumOfKeys)
			{
				return false;
			}

			int indexA = keyIdA - 1;
			int indexB = keyIdB - 1;
			(this.KeyCfgs[indexA], this.KeyCfgs[indexB]) = (this.KeyCfgs[indexB], this.KeyCfgs[indexA]);

			// Swapped configs take the id of their new slot: swapping 2 and 5 moves key 2's
			// settings into slot 5, where they now report id 5.
			this.KeyCfgs[indexA].SetKeyId(keyIdA);
			this.KeyCfgs[indexB].SetKeyId(keyIdB);

			return true;
		}
	}
}
