/*
 * Gives the move-motor-sometimes tool its host calls: load and save its configuration, save
 * persist data, ask whether output is enabled, and look up a motor by index.
 */
using System.Reactive.Linq;
using Mint.Services;
using Mint;
using Mint.Abstractions;
using System.Runtime.Remoting.Contexts;
using System.Reactive.Disposables;

namespace Mint.Tools.MoveMotorSometimes
{
    internal interface IMoveMotorSometimesServiceInjection
    {
        MoveMotorsConfiguration GetConfiguration();
        void SaveConfiguration(MoveMotorsConfiguration config);
        void SavePersistData(MoveMotorsPersistData data);
        bool GetIsOutputEnabled();
        CommonMotorClientBase MaybeGetMotor(int index);
    }
}
