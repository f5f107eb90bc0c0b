/*
 * Completes a BlueNRG firmware transfer by checking the device's transfer report, then rebooting
 * it until it reports the version carried in the frame container. Only a report whose result word
 * contains "done" leads on to the reboot; a missing report or any other word gives Error. The
 * version check polls with an info request and accepts only an exact match of major, minor and
 * build.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jalterex.Firmware;

namespace Jalterex.FirmwareUpdater
{
    internal class FinishBlueNrgFlashingOperation
        : Operation<FinishBlueNrgFlashingOperation.Result>
    {
        public enum Result
        {
            Ok = 0,
            Timeout = 1,
            Error = 2,
        }

        /// <summary>
        /// In the worst case the poll sends 30 info requests, each waiting up to 10 s for a reply,
        /// which is about 300 s.
        /// </summary>
        private const int GetInfoRetry = 30;
        private const string ResetBlueNrgRequest = "asset reboot\r";
        private const string BlueNrgInfoRequest = "asset info\r";
        private const int WaitForResponseTmo = 10000;
        private readonly Regex _assetImgRegex = new Regex("@asset_img_ymodem:(?<result>\\w+)");
        private readonly FrameContainer _container;
        private readonly Regex _blueNrgInfoRegex = new Regex("Code Version:(?<major>\\d+).(?<minor>\\d+).(?<build>\\d+)");

        public FinishBlueNrgFlashingOperation(FrameContainer container)
        {
            _container = container;
        }

        public override async Task<Result> TryExecute(IPort port, int timeout, CancellationToken cancellationToken)
        {
            var response = await port.ReadRegexAsync(_assetImgRegex, WaitForResponseTmo, cancellationToken).ConfigureAwait(false);
            if(response?.Success != true)
            {
                return Result.Error;
            }
            if(!response.Groups["result"].ToString().Contains("done"))
            {
                return Result.Error;
            }
            if (!await RestartBlueNrg(port, cancellationToken))
            {
                return Result.Error;
            }
            return Result.Ok;
        }

        private async Task<bool> RestartBlueNrg(IPort port, CancellationToken cancellationToken)
        {
            await port.WriteStringAsync(ResetBlueNrgRequest, cancellationToken).ConfigureAwait(false);
            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
            for (int i = 0; i < GetInfoRetry; i++)
            {
                await port.WriteStringAsync(BlueNrgInfoRequest, cancellationToken).ConfigureAwait(false);
                var rsp = await port.ReadStringAsync(WaitForResponseTmo, cancellationToken);
                // A reply without "Code Version:" simply uses up one of the 30 attempts.
                if (rsp.Contains("Code Version:"))
                {
                    var match = _blueNrgInfoRegex.Match(rsp);
                    // A reply that has the label but no parseable version fails at once instead of
                    // retrying.
                    if (!match.Success)
                    {
                        return false;
                    }
                    // Numbers are compared as integers, so "Code Version:02.10.5" matches a
                    // container version of 2.10.5. A mismatch keeps polling instead of failing.
                    if(_container.Version.Major == int.Parse(match.Groups["major"].ToString()) && 
                        _container.Version.Minor == int.Parse(match.Groups["minor"].ToString()) && 
                        _container.Version.Build == int.Parse(match.Groups["build"].ToString()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
