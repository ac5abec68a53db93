using System;
using System.IO;
using System.Text;

/// <summary>
/// The package's sign (sign.bytes): its first line is the package flag, 0 full package, 1 empty
/// package, 2 first package.
/// </summary>
public class GameSign
{
    public int packageFlag;

    public static GameSign Parse(byte[] bytes)
    {
        GameSign sign = new GameSign();
        using (StreamReader sr = new StreamReader(new MemoryStream(bytes), Encoding.UTF8))
        {
            string str = sr.ReadLine();
            if (!string.IsNullOrEmpty(str))
            {
                sign.packageFlag = Convert.ToInt32(str.Trim());
            }
        }
        return sign;
    }

    public bool IsEmptyPackage()
    {
        return packageFlag == 1;
    }
}
