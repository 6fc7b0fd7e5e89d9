// Stand-in for the RiftLine game: writes played.txt into its working directory, so that Play can be seen to work.
using System;
using System.IO;

class RiftLine
{
    static void Main()
    {
        File.WriteAllText("played.txt", "RiftLine started " + DateTime.Now + Environment.NewLine);
    }
}
