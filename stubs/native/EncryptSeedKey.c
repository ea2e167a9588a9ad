/* Stand-in for the OEM's seed/key library EncryptSeedKey.dll: GenerateKeyEx with the signature
   AesSeedKey calls. The key is one 16-byte block made from the first 16 seed bytes: key[i] is
   (seed[i] ^ (0x5A + i)) + seed[(i + 1) % 16]; the simulated MUX units check keys with the same
   rule. */
#include <stdint.h>

#define BLOCK_SIZE 16

uint32_t GenerateKeyEx(const uint8_t *seed, uint32_t seedSize, uint32_t securityLevel,
                       const char *variant, uint8_t *key, uint32_t maxKeySize, uint32_t *keySize)
{
    (void)securityLevel;
    (void)variant;
    if (seedSize < BLOCK_SIZE || maxKeySize < BLOCK_SIZE)
        return 1;
    for (uint32_t i = 0; i < BLOCK_SIZE; i++)
        key[i] = (uint8_t)((seed[i] ^ (0x5A + i)) + seed[(i + 1) % BLOCK_SIZE]);
    *keySize = BLOCK_SIZE;
    return 0;
}
