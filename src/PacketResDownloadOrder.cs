/*
 * A packet resource download order whose delete hooks empty or prune its list of pending
 * resources.
 */
using ObdaZa;

public class PacketResDownloadOrder : DownloadOrderBase
{
    public PacketResDownloadOrder()
    {
        type = OrderType.downloadResOrder;
    }

    public override void deleteself()
    {
        needhandleRes.Clear();
    }

    public override void deleteNeedHandleRes(string name)
    {
        // Walks backwards so RemoveAt never shifts an unvisited entry. Every entry whose path
        // matches is marked UseRemote and dropped.
        for (int i = needhandleRes.Count - 1; i >= 0; i--)
        {
            PacketResInfo pInfo = needhandleRes[i] as PacketResInfo;
            if (pInfo.path == name)
            {
                pInfo.state = ResState.ResState_UseRemote;
                needhandleRes.RemoveAt(i);
            }
        }
    }

}
