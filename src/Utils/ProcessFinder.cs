using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;        // WMI 사용

namespace Utils
{
    public static class ProcessFinder
    {
        // 실행 중인 프로세스를 순회하며 InternalName(프로세스명)이 일치하는 프로세스 리스트 반환
        public static IList<Process> FindByProductName(string internalName)
        {
            var list = new List<Process>();

            // MainModule 파일이 필요한 프로세스만 처리
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // 실행 파일 경로
                    string path = p.MainModule?.FileName;
                    if (string.IsNullOrEmpty(path))
                        continue; // MainModule 없으면 건너뛰기

                    // 버전 정보 조회 시점에만 파일에 접근
                    var vi = FileVersionInfo.GetVersionInfo(path);

                    // Matches on the file's InternalName, not ProductName, despite the method
                    // name.
                    if (string.Equals(vi.InternalName, internalName, StringComparison.OrdinalIgnoreCase))
                        list.Add(p);
                }
                catch
                {
                    // 권한 부족이나 접근 불가 등 예외는 무시
                }
                finally
                {
                    // Only the matches are handed on; every other process's handle is released here.
                    if (!list.Contains(p))
                        p.Dispose();
                }
            }

            // The returned Process objects are not disposed here; ownership passes to the caller.
            return list;
        }

        /// <summary>
        /// Process.MainModule 의존 없이, WMI로 ProductName 조회
        /// </summary>
        public static IList<Process> FindByProductName_Wmi(string productName)
        {
            var list = new List<Process>();

            try
            {
                // WMI 쿼리: 모든 프로세스의 ProcessId 와 ExecutablePath 가져오기
                using (var searcher = new ManagementObjectSearcher(
                           "SELECT ProcessId, ExecutablePath FROM Win32_Process"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    using (mo)
                    {
                        // ExecutablePath is null for processes WMI cannot read, so those are
                        // skipped without opening a handle.
                        string exePath = mo["ExecutablePath"] as string;
                        if (string.IsNullOrEmpty(exePath))
                            continue;

                        FileVersionInfo vi;
                        try
                        {
                            vi = FileVersionInfo.GetVersionInfo(exePath);
                        }
                        catch
                        {
                            // 파일 액세스 실패 등은 건너뛰기
                            continue;
                        }

                        if (string.Equals(vi.ProductName, productName, StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // The process may have exited between the WMI query and this call,
                                // in which case GetProcessById throws and the entry is dropped.
                                int pid = Convert.ToInt32(mo["ProcessId"]);
                                var p = Process.GetProcessById(pid);
                                list.Add(p);
                            }
                            catch
                            {
                                // 프로세스 접근 불가 시 무시
                            }
                        }
                    }
                }
            }
            catch
            {
                // WMI 쿼리 실패 시 빈 목록 반환
            }

            // Any WMI failure yields an empty list rather than an exception, so empty does not
            // prove that no match is running.
            return list;
        }

        /// <summary>
        /// 주어진 프로세스 ID(pid)의 부모 프로세스 ID를 반환합니다.
        /// 부모 프로세스를 찾지 못하면 null을 리턴합니다.
        /// </summary>
        public static int? GetParentProcessId(int pid)
        {
            try
            {
                // WMI 쿼리: ParentProcessId 를 조회
                string query = $"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {pid}";
                // pid is an int, so interpolating it into the WQL text cannot change the query
                // shape.
                using (var searcher = new ManagementObjectSearcher(query))
                using (var coll = searcher.Get())
                {
                    foreach (ManagementObject mo in coll)
                    {
                        var parentPidObj = mo["ParentProcessId"];
                        if (parentPidObj != null)
                        {
                            try
                            {
                                // Returns the first row only; a pid with no process gives no rows
                                // and falls through to null.
                                return Convert.ToInt32(parentPidObj);
                            }
                            catch { } // 혹시 모를 형변환 에러 무시
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logging is itself wrapped so a logger failure cannot escape this method.
                try { PrilaRen.App.Logger?.WriteLine("GetParentProcessId error: " + ex.Message); } catch { }
                // 오류 발생 시 null 리턴
            }
            return null;
        }
    }
}
