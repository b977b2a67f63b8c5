/*
 * Receives one file over UDP through the image server and writes it to disk. The receive thread
 * sends the start request, checks the reply, and then queues raw datagrams in byteList. The packet
 * thread drains byteList: it writes each payload through the manager, acknowledges it to the
 * sender, and removes its number from jyList. When a receive round ends with the sender's
 * "sendfinish" or a socket error, missing numbers are requested again by repeatFile. Once jyList
 * is empty, isContinue is cleared and the packet thread sends "receivefinished", closes the file,
 * updates the chat window and disposes everything.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
using TaxIM.Tools;
using TaxIM.SocketTools;
using TaxIM.Bean;
using TaxIM.Dto;

namespace TaxIM.UdpSendFile
{
    public class ReceiveFile:IDisposable
    {
        private Thread receiveThread;
        private Thread packetThread;
        private ReceiveFileManager receiveFileManager;
        /// <summary>
        /// Packet numbers not yet written, as unpadded decimal strings "0" up to PartCount-1. The
        /// packet thread removes each number as it writes that packet. An empty list after a
        /// receive round means the whole file has arrived.
        /// </summary>
        private List<String> jyList;
        /// <summary>
        /// Bytes written so far, capped at the manager's Length; it is used only to compute the
        /// progress percentage.
        /// </summary>
        private long total;
        /// <summary>
        /// Cleared by the receive side once jyList is empty. The packet thread checks it at the top
        /// of each pass and, once it is false, leaves its loop to finish the file.
        /// </summary>
        private bool isContinue = true;
        /// <summary>
        /// Raw datagrams handed from the receive thread to the packet thread. Adds, reads and
        /// removes are done under a lock on the list itself.
        /// </summary>
        private List<byte[]> byteList = new List<byte[]>();
        /// <summary>
        /// Number of resend rounds started so far; repeatFile stops recursing once this passes
        /// five.
        /// </summary>
        private int reIndex;

        public ReceiveFile(ReceiveFileManager receiveFileManager)
        {
            // Create runs before the thread starts, so the target file is already open before any
            // packet can be written to it.
            receiveFileManager.Create();
            this.receiveFileManager = receiveFileManager;
            ThreadStart start = new ThreadStart(receiveFile);
            receiveThread = new Thread(start);
            receiveThread.Name = "文件接收线程";
            receiveThread.Start();
        }

        public void receiveFile()
        {
            //初始化接收文件的校验List，请求发送端发送文件
            jyList = getJyList((int)receiveFileManager.PartCount);
            Socket socket = receiveFileManager.findSocket;
            // Every datagram goes to, and is read from, the image server endpoint rather than the
            // sending client.
            IPEndPoint serverPoint = new IPEndPoint(Tool.getIpFromDns(Tool.serverImageIp), Tool.serverImagePort);
            EndPoint point = serverPoint;
            try
            {
                //发送请求
                byte[] sendByte = packetHeader(receiveFileManager.UUID, Tool.StartReceive, "");
                // The start request is the UUID followed by Tool.StartReceive and an all-zero
                // packet number, with no payload.
                socket.SendTo(sendByte, 0, sendByte.Length, SocketFlags.None, point);
                //接收响应
                byte[] receiveByte = new byte[Tool.PacketSize + Tool.UUIDLength + Tool.ReceiveInterval + Tool.JYByteLength];
                // findSocket applies a receive timeout, so if no reply comes the exception lands
                // in the outer handlers, which report a receive failure to the chat window.
                int receiveByteLength = socket.ReceiveFrom(receiveByte, ref point);
                string byteRemark = Encoding.UTF8.GetString(receiveByte, 0, receiveByteLength);
                string UUID = byteRemark.Substring(0, Tool.UUIDLength);
                string jy = byteRemark.Substring(Tool.UUIDLength, Tool.JYByteLength);
                // Only a reply with this transfer's UUID and Tool.ToReceiverJY starts the
                // transfer. Any other reply skips to the completeness check below, where a
                // non-empty jyList leads straight into repeatFile.
                if (UUID.Equals(receiveFileManager.UUID) && jy.Equals(Tool.ToReceiverJY))
                {
                    //创建并启动文件包装线程
                    ThreadStart start = new ThreadStart(packetFile);
                    // The packet thread starts only after an accepted reply. Otherwise
                    // packetThread stays null and the wait loop below does not block.
                    packetThread = new Thread(start);
                    packetThread.Name = "文件封装线程";
                    packetThread.Start();
                    //接收循环
                    try
                    {
                        while (true)
                        {
                            byte[] receiveByte1 = new byte[Tool.PacketSize + Tool.UUIDLength + Tool.ReceiveInterval + Tool.JYByteLength];
                            // Each datagram is read into a fresh full-size buffer and then copied
                            // to an exact-length array. The packet thread derives the payload
                            // length from that array's length.
                            receiveByteLength = socket.ReceiveFrom(receiveByte1, 0, receiveByte1.Length, SocketFlags.None, ref point);
                            byte[] receiveByte2 = new byte[receiveByteLength];
                            Array.Copy(receiveByte1, 0, receiveByte2, 0, receiveByteLength);
                            string byteRemark2 = Encoding.UTF8.GetString(receiveByte1, 0, receiveByteLength);
                            // If the number field is not numeric, int.Parse throws and the loop
                            // ends through the empty catch below, the same way a receive timeout
                            // does.
                            string packetNumber = int.Parse(byteRemark2.Substring(Tool.UUIDLength + Tool.JYByteLength, Tool.ReceiveInterval)).ToString();
                            // The text after the header, with NUL characters and surrounding
                            // whitespace removed. The sender's end marker is "sendfinish" after a
                            // header with an all-zero number.
                            string finishRemark = byteRemark2.Substring(Tool.MinWidthDto, byteRemark2.Length - Tool.MinWidthDto).Replace("\0", "").Trim();
                            if (finishRemark.Equals("sendfinish"))
                            {
                                break;
                            }
                            if (receiveByte2 != null)
                            {
                                lock (byteList)
                                {
                                    // The exact-length copy is queued for the packet thread; the
                                    // end marker itself is never queued.
                                    byteList.Add(receiveByte2);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                //判断是否需要重新接收，先等封装线程处理完已收到的包
                while (byteList.Count > 0 && packetThread != null && packetThread.IsAlive)
                {
                    Thread.Sleep(10);
                }
                // An empty jyList means every packet number has been written. Clearing isContinue
                // then lets the packet thread leave its loop and finish the file. Otherwise
                // repeatFile asks for the missing numbers and runs another receive round.
                if (jyList.Count == 0)
                {
                    isContinue = false;
                }
                else
                {
                    repeatFile();
                }
            }
            catch (ThreadAbortException)
            {
                //Dispose stopped the receive; nothing to report
            }
            catch (TimeoutException ex)
            {
                //超时异常处理
                receiveFileManager.CHAT.eventImageCancel(receiveFileManager.UUID, "receiveexception", ex.Message);
            }
            catch (Exception ex)
            {
                //其他异常处理
                receiveFileManager.CHAT.eventImageCancel(receiveFileManager.UUID, "receiveexception", ex.Message);
            }
        }

        /// <summary>
        /// 包装文件线程方法
        /// </summary>
        private void packetFile()
        {
            // Runs until isContinue is cleared. Each pass rereads the socket and endpoint, then
            // walks byteList, writing, acknowledging and removing each packet whose UUID matches
            // this transfer. Packets carrying another UUID stay in the list.
            try
            {
                Socket socket;
                EndPoint point;
                while (true)
                {
                    // findSocket is read on every pass, so this thread always uses the socket the
                    // manager currently holds.
                    socket = receiveFileManager.findSocket;
                    IPEndPoint serverPoint = new IPEndPoint(Tool.getIpFromDns(Tool.serverImageIp), Tool.serverImagePort);
                    point = serverPoint;
                    if (!isContinue)
                    {
                        break;
                    }
                    for (int i = 0; i < byteList.Count; i++)
                    {
                        byte[] thisByte;
                        lock (byteList)
                        {
                            thisByte = byteList[i];
                        }
                        if (thisByte != null)
                        {
                            //获得字节头部信息
                            string headerMessage = Encoding.UTF8.GetString(thisByte, 0, thisByte.Length);
                            string receiveUUID = headerMessage.Substring(0, Tool.UUIDLength);
                            string receiveJY = headerMessage.Substring(Tool.UUIDLength, Tool.JYByteLength);
                            // int.Parse followed by ToString drops the zero padding, so "0037"
                            // becomes "37". That value matches the jyList entry and is padded
                            // again for the acknowledgement header.
                            string receivePacketNumber = int.Parse(headerMessage.Substring(Tool.UUIDLength + Tool.JYByteLength, Tool.ReceiveInterval)).ToString();
                            //获得传输的字节
                            byte[] middleArray = new byte[thisByte.Length - Tool.UUIDLength - Tool.JYByteLength - Tool.ReceiveInterval];
                            Array.Copy(thisByte, Tool.MinWidthDto, middleArray, 0, middleArray.Length);
                            //解包文件
                            if (receiveUUID.Equals(receiveFileManager.UUID))
                            {
                                //更改界面进度条
                                receiveFileManager.ReceiveBuffer(int.Parse(receivePacketNumber), middleArray);
                                // List.Remove on an absent number changes nothing, so a resent
                                // duplicate leaves jyList as it is.
                                jyList.Remove(receivePacketNumber);
                                total += middleArray.Length;
                                // Duplicates can push total past the file length, so it is capped
                                // there. With Length 1000 and total 250, the percent is
                                // 250*100/1000 = 25.
                                if (total > receiveFileManager.Length)
                                {
                                    total = receiveFileManager.Length;
                                }
                                int percent = (int)(total * 100 / receiveFileManager.Length);
                                receiveFileManager.CHAT.eventScrollHandle(receiveFileManager.UUID, percent);
                                //给收到的字节回执
                                byte[] remarkHeaderByteMessage = packetHeader(receiveFileManager.UUID, Tool.ToSender, receivePacketNumber);
                                string finishMessage = "finish";
                                byte[] finishbytes = Encoding.UTF8.GetBytes(finishMessage);
                                byte[] remarkPacket = new byte[Tool.MinWidthDto + finishbytes.Length];
                                Array.Copy(remarkHeaderByteMessage, 0, remarkPacket, 0, Tool.MinWidthDto);
                                Array.Copy(finishbytes, 0, remarkPacket, Tool.MinWidthDto, finishbytes.Length);
                                //发送回执
                                socket.SendTo(remarkPacket, 0, remarkPacket.Length, SocketFlags.None, point);
                                lock (byteList)
                                {
                                    byteList.Remove(thisByte);
                                }
                            }
                        }
                    }
                }
                //通知发送端文件全部接收完毕
                byte[] finishHeaderMessage = packetHeader(receiveFileManager.UUID, Tool.ToSender, "");
                string sendMessage = "receivefinished";
                byte[] sendByte = Encoding.UTF8.GetBytes(sendMessage);
                byte[] finishPacket = new byte[Tool.MinWidthDto + sendByte.Length];
                Array.Copy(finishHeaderMessage, 0, finishPacket, 0, Tool.MinWidthDto);
                Array.Copy(sendByte, 0, finishPacket, Tool.MinWidthDto, sendByte.Length);
                socket.SendTo(finishPacket, 0, finishPacket.Length, SocketFlags.None, point);
                //释放资源; a screenshot is shown too
                if (Tool.CONTROL_CAPTURE.Equals(receiveFileManager.Tag))
                {
                    receiveFileManager.EndCapture();
                }
                else
                {
                    receiveFileManager.End();
                }
                //更改界面元素
                string[] array = new string[] { receiveFileManager.FileName, receiveFileManager.Path };
                // The chat window is given the final file name, which may differ from the sent
                // name after Create resolved a clash, together with the folder.
                receiveFileManager.CHAT.eventImageCancel(receiveFileManager.UUID, "receivefinished", array);
                // Dispose aborts this same thread, so this is the last step. Its finally block
                // still disposes the manager.
                Dispose();
            }
            catch
            { }
        }

        /// <summary>
        /// 重发线程方法
        /// </summary>
        private void repeatFile()
        {
            // Each call is one resend round. It recurses while numbers are missing, and after the
            // sixth round it gives up.
            reIndex++;
            IPEndPoint serverPoint = new IPEndPoint(Tool.getIpFromDns(Tool.serverImageIp), Tool.serverImagePort);
            EndPoint point = serverPoint;
            Socket socket = receiveFileManager.findSocket;
            try
            {
                // If numbers 3 and 7 are missing, this builds "reSend3,7," and the trim below
                // gives "reSend3,7". jyList is never empty here, because both callers check it
                // before calling.
                string dataMessage = "reSend";
                for (int i = 0; i < jyList.Count; i++)
                {
                    dataMessage += jyList[i] + ",";
                }
                dataMessage = dataMessage.Substring(0, dataMessage.Length - 1);
                byte[] dataByte = Encoding.UTF8.GetBytes(dataMessage);
                //获得传输头
                byte[] headByte = packetHeader(receiveFileManager.UUID, Tool.ToSender, "");
                // The buffer holds the three header fields and then the list text; only the first
                // Tool.MinWidthDto bytes of the header are copied in.
                byte[] sendByte = new byte[dataByte.Length + Tool.UUIDLength + Tool.JYByteLength + Tool.ReceiveInterval];
                Array.Copy(headByte, 0, sendByte, 0, Tool.MinWidthDto);
                Array.Copy(dataByte, 0, sendByte, Tool.MinWidthDto, dataByte.Length);
                socket.SendTo(sendByte, 0, sendByte.Length, SocketFlags.None, point);
                //接收循环
                try
                {
                    while (true)
                    {
                        byte[] receiveByte1 = new byte[Tool.PacketSize + Tool.UUIDLength + Tool.ReceiveInterval + Tool.JYByteLength];
                        // Same receive loop as the first round. It ends on "sendfinish", a receive
                        // timeout or an unparsable header, and every other datagram is queued for
                        // the packet thread.
                        int receiveByteLength = socket.ReceiveFrom(receiveByte1, 0, receiveByte1.Length, SocketFlags.None, ref point);
                        byte[] receiveByte2 = new byte[receiveByteLength];
                        Array.Copy(receiveByte1, 0, receiveByte2, 0, receiveByteLength);
                        string byteRemark2 = Encoding.UTF8.GetString(receiveByte1, 0, receiveByteLength);
                        string packetNumber = int.Parse(byteRemark2.Substring(Tool.UUIDLength + Tool.JYByteLength, Tool.ReceiveInterval)).ToString();
                        string finishRemark = byteRemark2.Substring(Tool.MinWidthDto, byteRemark2.Length - Tool.MinWidthDto);
                        if (finishRemark.Equals("sendfinish"))
                        {
                            break;
                        }
                        lock (byteList)
                        {
                            byteList.Add(receiveByte2);
                        }
                    }
                }
                catch
                {
                }
                //判断是否需要重新接收文件，先等封装线程处理完已收到的包
                while (byteList.Count > 0 && packetThread != null && packetThread.IsAlive)
                {
                    Thread.Sleep(10);
                }
                // Rounds one to five either finish the file or recurse. From the sixth round on,
                // the chat window is told the transfer was interrupted and everything is disposed.
                if (reIndex <= 5)
                {
                    if (jyList.Count == 0)
                    {
                        isContinue = false;
                    }
                    else
                    {
                        repeatFile();
                    }
                }
                else
                {
                    //执行超时操作
                    receiveFileManager.CHAT.eventImageCancel(receiveFileManager.UUID, "receiveexception", string.Format("由于网络问题或对方已下线，文件 {0} 传输中断。", receiveFileManager.FileName));
                    Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// 获得发送端的头部数据
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="dm"></param>
        /// <param name="packetNumber"></param>
        /// <returns></returns>
        private byte[] packetHeader(String uuid, String dm, String packetNumber)
        {
            // Pads the number with leading zeros to Tool.ReceiveInterval characters. With a width
            // of 4, "37" becomes "0037" and "" becomes "0000"; a longer number is left unchanged.
            // The header is the UTF-8 bytes of uuid, code and padded number joined together.
            if (packetNumber.Length < Tool.ReceiveInterval)
            {
                int length = packetNumber.Length;
                for (int i = 0; i < (Tool.ReceiveInterval - length); i++)
                {
                    packetNumber = "0" + packetNumber;
                }
            }
            return Encoding.UTF8.GetBytes(uuid + dm + packetNumber);
        }

        /// <summary>
        /// 获得初始校验List
        /// </summary>
        /// <param name="PacketCount"></param>
        /// <returns></returns>
        private List<String> getJyList(int PacketCount)
        {
            // Entries are "0" up to PacketCount-1 without padding, matching the unpadded numbers
            // the packet thread removes. A count of 0 gives an empty list.
            List<String> thisList = new List<String>();
            for (int i = 0; i < PacketCount; i++)
            {
                thisList.Add(i + "");
            }
            return thisList;
        }

        /// <summary>
        /// Aborts the packet thread and then the receive thread. The finally block disposes the
        /// manager even when an Abort throws, including when Dispose runs on one of these threads.
        /// </summary>
        public void Dispose()
        {
            //The threads stop first, so that none of them reads the manager after it is gone
            try
            {
                if (packetThread != null)
                {
                    packetThread.Abort();
                    packetThread = null;
                }
                if (receiveThread != null)
                {
                    receiveThread.Abort();
                    receiveThread = null;
                }
            }
            finally
            {
                receiveFileManager.Dispose();
                receiveFileManager = null;
            }
        }

    }
}
