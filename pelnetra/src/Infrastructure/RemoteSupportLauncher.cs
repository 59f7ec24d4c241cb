/*
 * Starts the remote-support program that ships beside the exe (RemoteSupport.exe in the app
 * folder). When it is missing or cannot start, the user is told so.
 */
using System;
using System.Diagnostics;
using System.IO;
using pelnetra.Views;

namespace pelnetra.Infrastructure
{
    public static class RemoteSupportLauncher
    {
        private const string ProgramFileName = "RemoteSupport.exe";

        public static void Open()
        {
            var path = Path.Combine(AppContext.BaseDirectory, ProgramFileName);
            if (!File.Exists(path))
            {
                LogHelper.Log("[RemoteSupport] 원격지원 프로그램 없음: " + path);
                CustomMessageBoxWindow.Show("원격지원 프로그램(" + ProgramFileName + ")을 찾을 수 없습니다.\n본사에 연락해 주세요.", "원격지원");
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory });
            }
            catch (Exception ex)
            {
                LogHelper.Log("[RemoteSupport] 실행 실패: " + ex.Message);
                CustomMessageBoxWindow.Show("원격지원 프로그램을 실행하지 못했습니다: " + ex.Message, "원격지원");
            }
        }
    }
}
