/*
 * Sends a screenshot file to the image relay server over UDP, using two threads. The constructor
 * starts a send thread, which registers the manager in the shared Tool.SendFileManagerList and
 * asks the server to start. After a matching reply, that thread streams numbered parts. A second
 * thread reads replies on the same socket: it opens the send window on "finish", queues resends on
 * "reSend" and ends everything on "receivefinished". The threads share _isContinue, lastIndex and
 * nextIndex; the receive thread sets the flag, and the send thread reads it every 100 parts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using TaxIM.Bean;
using TaxIM.Tools;
using TaxIM.SocketTools;
using TaxIM.Dto;

namespace TaxIM.UdpSendFile
{
    /// <summary>
    /// 截图发送
    /// </summary>
    public class SendCapture : IDisposable
    {
        /// <summary>
        /// Set by the receive thread when a "finish" reply falls in the current window. Cleared by
        /// the send thread when it advances the window, and by the receive thread on any read or
        /// parse error.
        /// </summary>
        private bool _isContinue = false;
        private Thread sendFileThread;
        private Thread receiveThread;
        private SendFileManager _sendFileManager;
        /// <summary>
        /// lastIndex and nextIndex bound the packet numbers a "finish" may carry; both start at 0,
        /// so until the first advance only a finish numbered 0 counts.
        /// </summary>
        private int lastIndex;
        private int nextIndex;

        public SendCapture(SendFileManager sendFileManager)
        {
            _sendFileManager = sendFileManager;
            ThreadStart start = new ThreadStart(StartSendFile);
            sendFileThread = new Thread(start);
            sendFileThread.Name = "截图发送线程";
            // The send runs on its own thread, so the constructor returns at once and Chat can
            // send the offer while the transfer begins.
            sendFileThread.Start();
        }

        /// <summary>
        /// 发送文件管理，包含文件名、文件选项、文件信息等
        /// </summary>
        public SendFileManager SendFileManager
        {
            get { return _sendFileManager; }
        }

        /// <summary>
        /// 判断指定的SendFileManager是否可以发送
        /// </summary>
        /// <param name="sendFileManager"></param>
        /// <returns></returns>
        public bool CanSend(SendFileManager sendFileManager)
        {
            SendFileManager manager;
            // Returns false only when an entry with the same UUID holds the same file; a UUID not
            // in the list, or one tied to a different file, passes.
            if (Tool.SendFileManagerList.TryGetValue(sendFileManager.UUID, out manager))
            {
                if (manager.TheFile.Equals(sendFileManager.TheFile))
                {
                    return false;
                }
                return true;
            }
            else
            {
                //没有相同的
                return true;
            }
        }

        /// <summary>
        /// 开始发送文件，如果CanSend返回true则发送，false则提示错误信息
        /// </summary>
        public void StartSendFile()
        {
            if (CanSend(SendFileManager))
            {
                // Dispose acts only on a manager registered here and removes it again.
                Tool.SendFileManagerList.Add(SendFileManager.UUID, SendFileManager);
                try
                {
                    Send();
                }
                catch (SocketException)
                {
                    //图片服务器或接收端没有应答
                    SendFileManager.chat.eventImageCancel(SendFileManager.UUID, "receiveexception", string.Format("由于网络问题或对方已下线，文件 {0} 传输中断。", SendFileManager.FileName));
                    // Dispose aborts the receive thread and then this thread, so nothing after it
                    // runs.
                    Dispose();
                }
            }
            else
            {
                // The exception is raised on the send thread, not in the constructor that started
                // it.
                throw new Exception(string.Format("文件 {0} 正在发送，不能发送重复的文件。", SendFileManager.FileName));
            }
        }

        private void Send()
        {
            //创建接收端的封装地址
            IPEndPoint serverPoint = new IPEndPoint(Tool.getIpFromDns(Tool.serverImageIp), Tool.serverImagePort);
            // The same EndPoint variable is passed by ref to ReceiveFrom, which replaces it with
            // the address that answered; the parts and the end packet then go there.
            EndPoint point = serverPoint;
            Socket socket = SendFileManager.findSocket;
            string uuid = SendFileManager.UUID;
            //发送开始请求
            byte[] thisByte = packetHeader(uuid, Tool.StartSend, "");
            socket.SendTo(thisByte, 0, thisByte.Length, SocketFlags.None, point);
            //接收回执
            byte[] receiveByte = new byte[Tool.PacketSize + Tool.UUIDLength + Tool.ReceiveInterval + Tool.JYByteLength];
            int receiveByteLength = socket.ReceiveFrom(receiveByte, ref point);
            string byteRemark = Encoding.UTF8.GetString(receiveByte, 0, receiveByteLength);
            string UUID = byteRemark.Substring(0, Tool.UUIDLength);
            string jy = byteRemark.Substring(Tool.UUIDLength, Tool.JYByteLength);
            // Only a reply that echoes this UUID with code 16 starts the transfer; any other reply
            // ends Send with nothing further sent or reported.
            if (UUID.Equals(uuid) && jy.Equals(Tool.ToSenderJY))
            {
                //启动回执接收线程
                ThreadStart start = new ThreadStart(getReceive);
                receiveThread = new Thread(start);
                receiveThread.Name = "回执接收线程";
                receiveThread.Start();
                //发送循环
                for (int i = 0; i < SendFileManager.PartCount; i++)
                {
                    ReadFileObject readFileObject = SendFileManager.Read(i);
                    // Each part carries code 13 and its index padded to eight digits, so part 5
                    // has the number 00000005.
                    byte[] packetByte = packetHeader(uuid, Tool.ToReceiver, i + "");
                    byte[] sendByte = packetStream(packetByte, readFileObject.Buffer);
                    socket.SendTo(sendByte, 0, sendByte.Length, SocketFlags.None, point);
                    // At part 100, 200 and so on, the loop waits for the receive thread. It checks
                    // the flag, sleeps 2 s and checks once more; if the flag is still unset it
                    // calls Dispose, which aborts this thread.
                    if (i % 100 == 0 && i != 0)
                    {
                        for (int j = 0; j < 2; j++)
                        {
                            if (_isContinue)
                            {
                                lastIndex += 100;
                                // The window moves by 100: after the first advance it is 100 to
                                // 200, then 200 to 300.
                                nextIndex = lastIndex + 100;
                                _isContinue = false;
                                break;
                            }
                            if (j >= 1)
                            {
                                Dispose();
                                break;
                            }
                            Thread.Sleep(2000);
                        }
                    }
                    // A 10 ms pause follows every part, so 1000 parts take at least 10 s before
                    // any window waits.
                    Thread.Sleep(10);
                }
                string sendmessage = "sendfinish";
                byte[] sendbytes = Encoding.UTF8.GetBytes(sendmessage);
                byte[] sendheaderbytes = packetHeader(uuid, Tool.ToReceiver, "");
                // The end packet is the 46-byte header with number 00000000, followed by the UTF-8
                // text sendfinish; only the first MinWidthDto bytes of the header are copied.
                byte[] sendpacket = new byte[sendbytes.Length + Tool.UUIDLength + Tool.JYByteLength + Tool.ReceiveInterval];
                Array.Copy(sendheaderbytes, 0, sendpacket, 0, Tool.MinWidthDto);
                Array.Copy(sendbytes, 0, sendpacket, Tool.MinWidthDto, sendbytes.Length);
                socket.SendTo(sendpacket, 0, sendpacket.Length, SocketFlags.None, point);
            }
        }

        /// <summary>
        /// 重发文件
        /// </summary>
        /// <param name="o"></param>
        private void reSendFile(Object o)
        {
            string[] reList = o as String[];
            if (reList != null)
            {
                // Resent parts go to the configured image server address, not to the address that
                // answered the start request.
                IPEndPoint serverPoint = new IPEndPoint(Tool.getIpFromDns(Tool.serverImageIp), Tool.serverImagePort);
                EndPoint point = serverPoint;
                Socket socket = SendFileManager.findSocket;
                for (int i = 0; i < reList.Length; i++)
                {
                    // Each entry is a packet number as text; that part is read again and sent with
                    // the same header it had in the send loop.
                    ReadFileObject readFileObject = SendFileManager.Read(int.Parse(reList[i]));
                    byte[] packetByte = packetHeader(SendFileManager.UUID, Tool.ToReceiver, int.Parse(reList[i]) + "");
                    byte[] sendByte = packetStream(packetByte, readFileObject.Buffer);
                    socket.SendTo(sendByte, 0, sendByte.Length, SocketFlags.None, point);
                }
            }
        }

        /// <summary>
        /// 获得回执的线程方法
        /// </summary>
        private void getReceive()
        {
            IPEndPoint serverPoint = new IPEndPoint(Tool.getIpFromDns(Tool.serverImageIp), Tool.serverImagePort);
            EndPoint point = serverPoint;
            Socket socket = SendFileManager.findSocket;
            //开始接收回执
            while (true)
            {
                try
                {
                    byte[] receiveByte = new byte[Tool.PacketSize + Tool.UUIDLength + Tool.ReceiveInterval + Tool.JYByteLength];
                    // ReceiveFrom blocks until a reply arrives; the loop has no exit of its own
                    // and ends only when Dispose aborts this thread.
                    int receiveByteLength = socket.ReceiveFrom(receiveByte, ref point);
                    string byteRemark = Encoding.UTF8.GetString(receiveByte, 0, receiveByteLength);
                    string UUID = byteRemark.Substring(0, Tool.UUIDLength);
                    string jy = byteRemark.Substring(Tool.UUIDLength, Tool.JYByteLength);
                    // The eight digits after the UUID and code are parsed and reformatted, so
                    // 00000100 becomes 100.
                    string packetNumber = int.Parse(byteRemark.Substring(Tool.UUIDLength + Tool.JYByteLength, Tool.ReceiveInterval)).ToString();
                    // Everything after the first 46 characters is the command text; NUL characters
                    // and surrounding spaces are stripped before comparing.
                    string finishRemark = byteRemark.Substring(Tool.MinWidthDto, byteRemark.Length - Tool.MinWidthDto).Replace("\0", "").Trim();
                    //分情况解析字节数据
                    if (finishRemark.Equals("finish"))
                    {
                        // With the window at 100 to 200, a finish numbered 150 sets the flag,
                        // while one numbered 50 is ignored.
                        if (lastIndex <= int.Parse(packetNumber) && int.Parse(packetNumber) <= nextIndex)
                        {
                            _isContinue = true;
                        }
                    }
                    else if (finishRemark.Equals("receivefinished"))
                    {
                        // Here Dispose runs on the receive thread itself, so its first Abort ends
                        // this thread at once.
                        Dispose();
                    }
                    else if (finishRemark.IndexOf("reSend") != -1)
                    {
                        finishRemark = finishRemark.Replace("reSend", "");
                        // The text reSend3,17 becomes the numbers 3 and 17; the resend runs on the
                        // thread pool so this loop goes straight back to reading.
                        string[] reList = finishRemark.Split(',');
                        ThreadPool.QueueUserWorkItem(new WaitCallback(reSendFile), reList);
                    }
                }
                catch
                {
                    // A short or malformed reply lands here, the pending continue is dropped and
                    // the loop keeps reading. The abort from Dispose is caught here too, but the
                    // runtime raises it again at the end of the block, so the loop still ends.
                    _isContinue = false;
                }
            }
        }

        /// <summary>
        /// 拼接数据包
        /// </summary>
        /// <param name="headByte"></param>
        /// <param name="streamByte"></param>
        /// <returns></returns>
        private byte[] packetStream(byte[] headByte,byte[] streamByte)
        {
            byte[] middleByte = new byte[headByte.Length + streamByte.Length];
            Array.Copy(headByte, 0, middleByte, 0, headByte.Length);
            // Header first, then the part's bytes, in one new array.
            Array.Copy(streamByte, 0, middleByte, headByte.Length, streamByte.Length);
            return middleByte;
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
            // Numbers shorter than eight characters get leading zeros, so 42 becomes 00000042;
            // longer ones pass unchanged and make the header longer.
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
        /// 释放掉SendFile中使用的资源
        /// </summary>
        public void Dispose()
        {
            SendFileManager manager;
            // A second call finds no entry, since the first removed it, and does nothing.
            if (Tool.SendFileManagerList.TryGetValue(SendFileManager.UUID, out manager))
            {
                Tool.SendFileManagerList.Remove(SendFileManager.UUID);
                manager.Dispose();
                manager = null;
                //the receive thread first: Dispose may run on the send thread, which its own Abort ends at once
                if (receiveThread != null)
                {
                    receiveThread.Abort();
                }
                if (sendFileThread != null)
                {
                    sendFileThread.Abort();
                }
            }
        }
    }
}
