/* Stand-in for the OEM's seed/key library EncryptSeedKey.dll: GenerateKeyEx with the signature
   AesSeedKey calls. Each key byte is seed[i] ^ seed[i + 1] ^ (0x5A + i), the next index wrapping;
   the simulated MUX units check keys with the same rule. */
#include <stdint.h>

uint32_t GenerateKeyEx(const uint8_t *seed, uint32_t seedSize, uint32_t securityLevel,
                       const char *variant, uint8_t *key, uint32_t maxKeySize, uint32_t *keySize)
{
    (void)securityLevel;
    (void)variant;
    if (seedSize == 0 || seedSize > maxKeySize)
        return 1;
    for (uint32_t i = 0; i < seedSize; i++)
        key[i] = (uint8_t)(seed[i] ^ seed[(i + 1) % seedSize] ^ (0x5A + i));
    *keySize = seedSize;
    return 0;
}
