// Stand-in for the DriverCentral licensing library. Its licence server can't be reached from here, so it
// refuses every key and every check: nothing passes it.
using System;

public class DriverCentral
{
    public delegate void LicenceRequestEventHandler(object sender, LicenceEventArgs args);

    public event LicenceRequestEventHandler LicenceUpdate;

    public DriverCentral(int product, string mac, string guid, string version)
    {
    }

    /// <summary>Hands the key to the licence server, whose answer is always a refusal.</summary>
    public void Init(string key)
    {
        LicenceUpdate?.Invoke(this, new LicenceEventArgs(false, "None"));
    }

    public bool CheckLicence()
    {
        return false;
    }
}

public class LicenceEventArgs : EventArgs
{
    public LicenceEventArgs(bool state, string type)
    {
        State = state;
        Type = type;
    }

    public bool State { get; }
    public string Type { get; }
}

public class PersistData
{
}
