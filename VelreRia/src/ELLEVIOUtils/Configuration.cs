using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;

namespace ELLEVIOUtils.Configuration
{
    /// <summary>
    /// The settings a device offers, as the SDK sends them to the UI in JSON: each setting with its
    /// options.
    /// </summary>
    public class ConfigDescription
    {
        public ObservableCollection<ConfigOptionDescription> Settings { get; set; } = new ObservableCollection<ConfigOptionDescription>();

        public static ConfigDescription Empty() => new ConfigDescription();

        public static ConfigDescription FromJson(string json) => JsonConvert.DeserializeObject<ConfigDescription>(json) ?? Empty();

        public void Add(VelreRia.ConfigOptionDescription option)
        {
            Settings.Add(new ConfigOptionDescription
            {
                Name = option.Name,
                Description = option.Description,
                Link = option.Link,
                Options = option.Options.Select(o => new ConfigOptionValue { Name = o.Name, Description = o.Description }).ToList()
            });
        }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    /// <summary>One setting of a device and the option the user has selected for it.</summary>
    public class ConfigOptionDescription : INotifyPropertyChanged
    {
        private ConfigOptionValue _selectedOption;

        public string Name { get; set; }
        public string Description { get; set; }
        public string Link { get; set; }
        public List<ConfigOptionValue> Options { get; set; } = new List<ConfigOptionValue>();

        [JsonIgnore]
        public ConfigOptionValue SelectedOption
        {
            get => _selectedOption;
            set
            {
                _selectedOption = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedOption)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class ConfigOptionValue
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Setting name/value pairs, in JSON as one object {"setting":"option"}, that the UI writes to
    /// a device and reads back from it.
    /// </summary>
    public class ConfigSet
    {
        public List<KeyValuePair<string, string>> Settings { get; } = new List<KeyValuePair<string, string>>();

        public static ConfigSet Empty() => new ConfigSet();

        public void Add(string name, string value) => Settings.Add(new KeyValuePair<string, string>(name, value));

        public static ConfigSet FromJsonNameValue(string json)
        {
            var set = Empty();
            set.Settings.AddRange(JsonHelper.DeserializeObject<List<KeyValuePair<string, string>>>(json, new KvpListJsonConverter()));
            return set;
        }

        public override string ToString() => JsonConvert.SerializeObject(Settings, new KvpListJsonConverter());
    }
}
