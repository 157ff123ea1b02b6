/*
 * Wraps a System.IO.DriveInfo with an optional array of DiskSlot entries. It exposes the drive's
 * short name, its file system format and the byte size of each slot's clusters, and it reads the
 * drive when each property is asked for.
 */
using System;

internal sealed class DriveSource : ArchiveSource
{
    private System.IO.DriveInfo _Drive;

    private DiskSlot[] _Clusters;

    public DriveSource(System.IO.DriveInfo Drive_, DiskSlot[] Sizes_)
    {
        if (Drive_ == null)
        {
            throw new ArgumentNullException("Drive_");
        }
        _Drive = Drive_;
        // Sizes_ may be null; ClusterSizes then returns null instead of an empty array.
        _Clusters = Sizes_;
    }

    public string DriveLetter
    {
        get
        {
            // Takes the first two characters of the drive's root name, so "C:\" gives "C:".
            // DriveName, GetName and GetContextKey all yield this same text.
            return (_Drive.Name.Substring(0, 2));
        }
    }

    public string DriveName
    {
        get
        {
            return (_Drive.Name.Substring(0, 2));
        }
    }

    public string GetName()
    {
        return DriveLetter;
    }

    public string GetContextKey()
    {
        return DriveName;
    }

    public string DriveFormat
    {
        get
        {
            try
            {
                // Reading the format can throw, for example when the drive is not ready. The
                // failure is logged and null is returned.
                return (_Drive.DriveFormat);
            }
            catch (Exception _Exception)
            {
                Logger.Log("Failed to read drive type of:\t'" + _Drive.Name + "'.\nException is as follows:\n" + _Exception.ToString());
                return (null);
            }
        }
    }

    public int[] ClusterSizes
    {
        get
        {
            if (_Clusters == null)
            {
                return (null);
            }
            int[] _Sizes = new int[_Clusters.Length];
            for (int i = 0; (i < _Clusters.Length); i = (i + 1))
            {
                _Sizes[i] = _Clusters[i].BytesPerCluster;
            }
            return (_Sizes);
        }
    }
}
