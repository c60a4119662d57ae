/*
 * Creates the custom-scheme protocol handlers for Gecko. Each CreateInstance call builds a new
 * EduLib, subscribes to its event and returns its nsIProtocolHandler COM interface pointer,
 * whatever iid is asked for. Handler events are raised again as this factory's evtEduLib with the
 * same address, so the application subscribes once here. Created handlers stay in a list, which
 * keeps them reachable while Gecko uses them, until Dispose disposes each one.
 */
using Gecko;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace TorveTia
{
    internal class EduLibFactory : nsIFactory, IDisposable
    {
        //コールバックイベントのデリゲート変数
        public event MyEventHandler evtEduLib;
        public delegate void MyEventHandler(EduLibEventArgs e);

        //生成したEduLib（カスタムプロトコルハンドラ）のインスタンスを登録するリスト
        private List<EduLib> alistEduLib = new List<EduLib>();

        public EduLibFactory()
        {

        }

        [HandleProcessCorruptedStateExceptions]
        public IntPtr CreateInstance(nsISupports aOuter, ref Guid iid)
        {
            //生成したカスタムプロトコルハンドラを生存させる（ただし使用後はアンロード必須）
            EduLib p = new EduLib();
            // CallBackEvent raises evtEduLib without a null check, so a subscriber must be
            // attached to the factory before Gecko opens an address.
            p.evtEduLib += new EduLib.MyEventHandler(this.CallBackEvent);
            alistEduLib.Add(p);
            return Marshal.GetComInterfaceForObject(p, typeof(nsIProtocolHandler));
        }

        //EduLibのイベントを呼び出す
        private void CallBackEvent(EduLibEventArgs e)
        {
            //メインアプリにＵＲＬを渡す
            this.evtEduLib(new EduLibEventArgs(e.Url));
        }

        public void LockFactory(bool @lock)
        {

        }

        public void Dispose()
        {
            //リソース解放
            foreach (var pro in alistEduLib)
            {
                if (pro != null && Marshal.IsComObject(pro))
                {
                    Marshal.ReleaseComObject(pro);
                }
                pro.Dispose();
            }
        }
    }
}
