// Stand-in for the outside configuration library (Privobex.Configuration.Sources): where a settings section is read from and written to.
namespace Privobex.Configuration.Sources
{
    public interface IConfigSource
    {
        /// <summary>Returns the stored value of the key in the section, or null when none is stored.</summary>
        string ReadValue(string section, string key);
        void WriteValue(string section, string key, string value);
    }
}
